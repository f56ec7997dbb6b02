/*
 * Reads and updates the credential row in a PostgreSQL dashboard database, choosing the dev or
 * normal database by a flag. Each method opens its own Npgsql connection and runs a single Dapper
 * statement, so calls share only the connection string. Reads map columns onto DashboardCredential
 * through SQL aliases, and updates write one named column while stamping updatedat.
 */
using Dapper;
using Npgsql;
using Catalog.DatabaseSetup;

namespace Catalog.Api;

/// <summary>
/// Reads dashboard credentials from catalog_dashboard or catalog_dashboard_dev database.
/// </summary>
public class DashboardCredentialReader
{
    private readonly string _connectionString;

    /// <summary>Initializes the reader with the appropriate database based on dev mode.</summary>
    public DashboardCredentialReader(bool devMode, int? dbPort = null)
    {
        // The dev flag only switches the database name; the optional port is passed on unchanged
        // to build the connection string.
        var dbName = devMode ? "catalog_dashboard_dev" : "catalog_dashboard";
        _connectionString = DatabaseInitializer.BuildConnectionString(dbName, dbPort);
    }

    /// <summary>Reads the first active dashboard credential (single row).</summary>
    public async Task<DashboardCredential?> GetCredentialAsync()
    {
        await using var conn = new NpgsqlConnection(_connectionString);
        // Returns the row with the lowest credentialid, or null when the table is empty. The AS
        // aliases match the property names Dapper fills.
        return await conn.QueryFirstOrDefaultAsync<DashboardCredential>("""
            SELECT credentialid AS Id, datacentercode AS DatacenterCode,
                   accesstoken AS AccessToken, tokenexpiresat AS TokenExpiresAt,
                   userid AS UserId, username AS UserName,
                   personid AS PersonId, mailnodeid AS MailNodeId,
                   encryptedsecret AS EncryptedSecret,
                   createdat AS CreatedAt, updatedat AS UpdatedAt
            FROM credential ORDER BY credentialid LIMIT 1
            """);
    }

    /// <summary>Updates a single field on the credential row.</summary>
    public async Task UpdateFieldAsync(string column, object? value)
    {
        // A column name cannot be sent as a query parameter, so it is checked before being placed
        // into the SQL text. Only ASCII letters, digits and underscores pass: "accesstoken" is
        // accepted, while "access token" or anything with a quote or semicolon throws.
        if (string.IsNullOrEmpty(column) || !column.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
            throw new ArgumentException("Invalid column name.", nameof(column));

        await using var conn = new NpgsqlConnection(_connectionString);
        // The value is bound as the @Value parameter. There is no WHERE clause, so every row in
        // the credential table gets the value and a fresh updatedat.
        await conn.ExecuteAsync($"UPDATE credential SET {column} = @Value, updatedat = NOW()", new { Value = value });
    }
}

/// <summary>Raw credential row from the database.</summary>
public class DashboardCredential
{
    /// <summary>
    /// Filled from credentialid through the "AS Id" alias in GetCredentialAsync.
    /// </summary>
    public int Id { get; set; }
    public string? DatacenterCode { get; set; }
    public string? AccessToken { get; set; }
    public DateTime? TokenExpiresAt { get; set; }
    public int? UserId { get; set; }
    public string? UserName { get; set; }
    public long? PersonId { get; set; }
    public int? MailNodeId { get; set; }
    public string? EncryptedSecret { get; set; }
    /// <summary>
    /// CreatedAt and UpdatedAt are not nullable, unlike the other date column.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
