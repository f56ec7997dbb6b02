/*
 * Runs the database setup library against a live PostgreSQL server, reached through
 * DatabaseInitializer.BuildConnectionString. One test drops the dev database and starts the
 * dashboard program to see it recreated. The other tests provision uniquely named dashboard_test_
 * databases, drive SchemaMigrator with script folders written by Scripts, and drop the databases
 * afterwards through DropAsync. Scripts rewrites version.txt and adds files in the same temp
 * folder, so a migrator test can raise or lower the target version between calls on one database.
 */
using Catalog.DatabaseSetup;
using Dapper;
using Npgsql;

namespace DashboardService.Tests;

/// <summary>The start-up database and the database library against the real server.</summary>
public class DatabaseSetupTests
{
    [Fact]
    public async Task Startup_CreatesTheMissingDatabase_AppliesTheSchema_AndReportsReady()
    {
        // Dropping first forces the start-up path to create the database instead of finding it.
        await DropAsync("catalog_dashboard_dev");
        await using var dashboard = await RunningProcess.StartDashboardAsync(Repo.TempDir());

        var status = await dashboard.GetJsonAsync("/api/setup/status");
        Assert.Equal((0, "catalog_dashboard_dev"), ((int)status["state"]!, (string?)status["databaseName"]));
        // The migrator message printed by the program shows that the schema went in at version 1.
        Assert.Contains("Database: Initialized at version 1", dashboard.Output);
        await using var conn = new NpgsqlConnection(DatabaseInitializer.BuildConnectionString("catalog_dashboard_dev"));
        // The count only succeeds if the credential table exists, since a missing table makes the
        // query throw. Zero shows that the table is empty.
        Assert.Equal(0, await conn.ExecuteScalarAsync<int>("SELECT count(*) FROM credential"));
    }

    [Fact]
    public async Task EnsureDatabaseReady_ProvisionsAThrowAwayDatabase_AndAWrongAdminPasswordIsRefused()
    {
        // Eight hex characters of a new Guid give each run its own database name, so runs don't
        // collide and the finally block can drop it.
        var name = "dashboard_test_" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            var status = await new DatabaseInitializer().EnsureDatabaseReadyAsync(name,
                DatabaseInitializer.BuildConnectionString(name), null, TimeSpan.FromSeconds(10));
            Assert.Equal(SetupState.Ready, status.State);
            Assert.True(await new DatabaseInitializer().TryConnectAsync(DatabaseInitializer.BuildConnectionString(name)));

            // With a wrong admin password the library is expected to refuse, without success and
            // with a fixed message.
            var wrong = await new DatabaseInitializer().SetupWithPasswordAsync(name, "not-the-password");
            Assert.Equal((false, "PostgreSQL requires a password for the postgres user."), (wrong.Success, wrong.Error));
        }
        finally
        {
            // Drops the database even when an assertion above fails.
            await DropAsync(name);
        }
    }

    [Fact]
    public async Task Migrator_InitializesUpgradesAndIdles_AndRefusesANewerDatabase()
    {
        await using var db = await ThrowAwayDatabaseAsync();
        // The full script has to create _schema_version itself, because the later calls expect the
        // migrator to read the current version back from it.
        var sql = Scripts(Repo.TempDir(), 1, ("full_1.sql", "CREATE TABLE _schema_version (id serial PRIMARY KEY, version int, script_name text, applied_at timestamp DEFAULT now()); CREATE TABLE a (x int);"));
        var migrator = new SchemaMigrator();

        Assert.Equal("Initialized at version 1", (await migrator.MigrateAsync(db.ConnectionString, sql)).Message);
        // A second run against the same target finds nothing to do.
        Assert.Equal("Already at version 1", (await migrator.MigrateAsync(db.ConnectionString, sql)).Message);

        // Raising the target to 3 needs one script per step. The second script starts with a
        // psql-only backslash line, and the upgrade must still reach version 3.
        Scripts(sql, 3, ("migrate_1_to_2.sql", "CREATE TABLE b (y int);"), ("migrate_2_to_3.sql", "\\echo psql only\nALTER TABLE b ADD z int;"));
        var upgraded = await migrator.MigrateAsync(db.ConnectionString, sql);
        Assert.Equal((true, 1, 3, "Upgraded from version 1 to 3"), (upgraded.Success, upgraded.PreviousVersion, upgraded.CurrentVersion, upgraded.Message));
        // count(z) only runs if the last step added column z. The result is 0 because b has no
        // rows.
        Assert.Equal(0, await db.Connection.ExecuteScalarAsync<int>("SELECT count(z) FROM b"));

        // Calling Scripts with no files only lowers the target and leaves the earlier scripts in
        // place. A database above its target is refused.
        Scripts(sql, 2);
        var newer = await migrator.MigrateAsync(db.ConnectionString, sql);
        Assert.Equal((false, "Database is at version 3, newer than target 2"), (newer.Success, newer.Error));
        // With target 5 and only migrate_3_to_4 added, the absent 4-to-5 step is reported by name.
        Scripts(sql, 5, ("migrate_3_to_4.sql", "SELECT 1;"));
        Assert.Equal("Missing migration script: migrate_4_to_5.sql", (await migrator.MigrateAsync(db.ConnectionString, sql)).Error);
    }

    [Fact]
    public async Task Migrator_RefusesMissingScriptsAndUnversionedTables()
    {
        await using var db = await ThrowAwayDatabaseAsync();
        var migrator = new SchemaMigrator();

        // A fresh temp folder has no version.txt.
        Assert.StartsWith("version.txt not found", (await migrator.MigrateAsync(db.ConnectionString, Repo.TempDir())).Error);
        // A version file alone is not enough; the full script for that version must also exist.
        Assert.Equal("Full script not found: full_1.sql", (await migrator.MigrateAsync(db.ConnectionString, Scripts(Repo.TempDir(), 1))).Error);

        // Tables without _schema_version make the database look unmanaged, and the migrator must
        // refuse rather than run the full script over them.
        await db.Connection.ExecuteAsync("CREATE TABLE legacy (x int)");
        var unversioned = await migrator.MigrateAsync(db.ConnectionString, Scripts(Repo.TempDir(), 1, ("full_1.sql", "SELECT 1;")));
        Assert.StartsWith("Database has existing tables but no _schema_version table", unversioned.Error);
    }

    /// <summary>
    /// Writes version.txt as the target version plus a newline and writes each given script. It
    /// returns the folder so that calls can be nested.
    /// </summary>
    private static string Scripts(string dir, int version, params (string Name, string Sql)[] files)
    {
        File.WriteAllText(Path.Combine(dir, "version.txt"), version + "\n");
        foreach (var (name, sql) in files)
            File.WriteAllText(Path.Combine(dir, name), sql);
        return dir;
    }

    /// <summary>A database of the catalog role's own, dropped at the end.</summary>
    private static async Task<ThrowAwayDatabase> ThrowAwayDatabaseAsync()
    {
        var name = "dashboard_test_" + Guid.NewGuid().ToString("N")[..8];
        var connectionString = DatabaseInitializer.BuildConnectionString(name);
        // The library creates the catalog role too, which a new machine does not have yet.
        await new DatabaseInitializer().EnsureDatabaseReadyAsync(name, connectionString, null, TimeSpan.FromSeconds(10));
        // The opened connection is owned by the returned record, which closes it before dropping
        // the database.
        var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        return new ThrowAwayDatabase(name, connectionString, connection);
    }

    private sealed record ThrowAwayDatabase(string Name, string ConnectionString, NpgsqlConnection Connection) : IAsyncDisposable
    {
        /// <summary>
        /// Closes the connection first, then drops the database by name.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Connection.DisposeAsync();
            await DropAsync(Name);
        }
    }

    private static async Task DropAsync(string name)
    {
        // Connects to the postgres maintenance database, because a database cannot be dropped from
        // a connection to itself. IF EXISTS turns dropping a name that was never created into a
        // no-op.
        await using var admin = new NpgsqlConnection(DatabaseInitializer.BuildConnectionString("postgres"));
        await admin.ExecuteAsync($"DROP DATABASE IF EXISTS {name} WITH (FORCE)");
        // The force ends this process's pooled connections to it too.
        NpgsqlConnection.ClearAllPools();
    }
}
