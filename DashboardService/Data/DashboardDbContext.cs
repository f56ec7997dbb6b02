/*
 * Maps the Credential and SchemaVersion entities onto PostgreSQL tables with lowercase column
 * names for Entity Framework Core. OnModelCreating runs when EF Core builds the model and fixes
 * table names, key constraint names, column types, length limits and server-side defaults, while
 * the DbSet properties are where queries and inserts start.
 */
using Microsoft.EntityFrameworkCore;

namespace DashboardService.Data;

public class DashboardDbContext : DbContext
{
    public DashboardDbContext(DbContextOptions<DashboardDbContext> options) : base(options) { }

    public virtual DbSet<Credential> Credentials { get; set; }

    public virtual DbSet<SchemaVersion> SchemaVersions { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Declares the uuid-ossp extension as part of the model, so migrations built from it
        // create the extension.
        modelBuilder.HasPostgresExtension("uuid-ossp");

        modelBuilder.Entity<Credential>(entity =>
        {
            // The key constraint gets an explicit name, which migrations built from this model
            // use.
            entity.HasKey(e => e.CredentialID).HasName("pk_credential");

            entity.ToTable("credential");

            entity.Property(e => e.CredentialID).HasColumnName("credentialid");
            entity.Property(e => e.AccessToken).HasColumnName("accesstoken");
            // The database fills now() only when EF sends no value, which for a non-nullable
            // DateTime means it was left at its default.
            entity.Property(e => e.CreatedAt)
                .HasDefaultValueSql("now()")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("createdat");
            // The length limit becomes part of the column type, so an insert with a longer code is
            // rejected by the database.
            entity.Property(e => e.DatacenterCode)
                .HasMaxLength(16)
                .HasColumnName("datacentercode");
            entity.Property(e => e.EncryptedSecret).HasColumnName("encryptedsecret");
            entity.Property(e => e.MailNodeID).HasColumnName("mailnodeid");
            entity.Property(e => e.PersonID).HasColumnName("personid");
            entity.Property(e => e.RefreshToken).HasColumnName("refreshtoken");
            entity.Property(e => e.TokenExpiresAt)
                .HasColumnType("timestamp without time zone")
                .HasColumnName("tokenexpiresat");
            entity.Property(e => e.UpdatedAt)
                .HasDefaultValueSql("now()")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("updatedat");
            entity.Property(e => e.UserID).HasColumnName("userid");
            // Same 256-character limit as the script name column below.
            entity.Property(e => e.Username)
                .HasMaxLength(256)
                .HasColumnName("username");
        });

        modelBuilder.Entity<SchemaVersion>(entity =>
        {
            entity.HasKey(e => e.ID).HasName("pk__schema_version");

            entity.ToTable("_schema_version");

            entity.Property(e => e.ID).HasColumnName("id");
            entity.Property(e => e.AppliedAt)
                .HasDefaultValueSql("now()")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("applied_at");
            entity.Property(e => e.ScriptName)
                .HasMaxLength(256)
                .HasColumnName("script_name");
            entity.Property(e => e.Version).HasColumnName("version");
        });
    }
}
