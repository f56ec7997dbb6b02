/*
 * Brings a PostgreSQL database up to the schema version named in version.txt. The current version
 * is the highest row in _schema_version; a database with no tables is instead initialized from a
 * single full_N.sql script. Otherwise it applies migrate_{v-1}_to_{v}.sql scripts one at a time,
 * recording each version after its script runs. Failed checks come back as MigrationResult values,
 * but exceptions from queries or scripts after the connection opens propagate to the caller.
 */
using Dapper;
using Npgsql;

namespace Catalog.DatabaseSetup;

/// <summary>
/// Checks and runs database schema upgrades at startup.
/// Uses a _schema_version table to track applied scripts.
/// </summary>
public class SchemaMigrator
{
    /// <summary>
    /// Ensures the database schema is at the version indicated by version.txt.
    /// Applies upgrade scripts if needed. Idempotent.
    /// </summary>
    public async Task<MigrationResult> MigrateAsync(string connectionString, string sqlDir)
    {
        if (!Directory.Exists(sqlDir))
            return MigrationResult.Fail(0, $"SQL directory not found: {sqlDir}");

        // Read expected version
        var versionFile = Path.Combine(sqlDir, "version.txt");
        if (!File.Exists(versionFile))
            return MigrationResult.Fail(0, $"version.txt not found in {sqlDir}");

        var expectedVersionText = (await File.ReadAllTextAsync(versionFile)).Trim();
        // Trim strips a trailing newline, so "3\n" parses to 3, while "0", "-1" or "abc" are
        // rejected.
        if (!int.TryParse(expectedVersionText, out var targetVersion) || targetVersion < 1)
            return MigrationResult.Fail(0, $"Invalid version in version.txt: {expectedVersionText}");

        await using var conn = new NpgsqlConnection(connectionString);

        try
        {
            await conn.OpenAsync();
        }
        catch (Exception ex)
        {
            // PreviousVersion is reported as 0 here and in the checks above because no version has
            // been read yet.
            return MigrationResult.Fail(0, $"Cannot connect to database: {ex.Message}");
        }

        // Check whether the _schema_version table exists
        var hasVersionTable = await conn.ExecuteScalarAsync<bool>(
            @"SELECT EXISTS(
                SELECT 1 FROM information_schema.tables
                WHERE table_schema = 'public' AND table_name = '_schema_version'
            )");

        var currentVersion = 0;

        if (hasVersionTable)
        {
            // COALESCE turns an empty _schema_version table into 0, so the upgrade loop then
            // starts at migrate_0_to_1.sql.
            currentVersion = await conn.ExecuteScalarAsync<int>(
                "SELECT COALESCE(MAX(version), 0) FROM _schema_version");
        }
        else
        {
            // No version table — check if DB has any tables (baseline case)
            var hasTables = await conn.ExecuteScalarAsync<int>(
                @"SELECT count(*) FROM information_schema.tables
                  WHERE table_schema = 'public' AND table_type = 'BASE TABLE'");

            // Only base tables in the public schema count, so a database holding only views or
            // other schemas still takes the full-script path.
            if (hasTables > 0)
            {
                return MigrationResult.Fail(0,
                    "Database has existing tables but no _schema_version table. " +
                    "Baseline the database first by creating _schema_version and inserting the current version.");
            }
            // Empty DB with no _schema_version — initialize with full script
        }

        if (currentVersion == targetVersion)
        {
            return MigrationResult.NoOp(currentVersion, $"Already at version {currentVersion}");
        }

        if (currentVersion > targetVersion)
        {
            return MigrationResult.Fail(currentVersion,
                $"Database is at version {currentVersion}, newer than target {targetVersion}");
        }

        // currentVersion == 0 and no version table means empty DB → run full schema
        if (currentVersion == 0 && !hasVersionTable)
        {
            // The full script alone reaches the target, so for target 3 only full_3.sql runs. It
            // must create _schema_version itself, since the INSERT below needs that table.
            var fullScriptName = $"full_{targetVersion}.sql";
            var fullScriptPath = Path.Combine(sqlDir, fullScriptName);
            if (!File.Exists(fullScriptPath))
                return MigrationResult.Fail(0, $"Full script not found: {fullScriptName}");

            var fullSql = await File.ReadAllTextAsync(fullScriptPath);
            // If the script throws, the exception leaves MigrateAsync and no version row is
            // written.
            await ExecuteSqlScript(conn, fullSql);
            // Record the version
            await conn.ExecuteAsync(
                "INSERT INTO _schema_version (version, script_name) VALUES (@ver, @name)",
                new { ver = targetVersion, name = fullScriptName });

            return MigrationResult.Ok(0, targetVersion, $"Initialized at version {targetVersion}");
        }

        // Apply upgrade scripts
        for (var v = currentVersion + 1; v <= targetVersion; v++)
        {
            // Every script is checked before any runs, so a missing file fails without a partial
            // upgrade. For current 1 and target 3 this checks migrate_1_to_2.sql and
            // migrate_2_to_3.sql.
            var scriptName = $"migrate_{v - 1}_to_{v}.sql";
            var scriptPath = Path.Combine(sqlDir, scriptName);
            if (!File.Exists(scriptPath))
                return MigrationResult.Fail(currentVersion, $"Missing migration script: {scriptName}");
        }

        var startVersion = currentVersion;

        for (var v = currentVersion + 1; v <= targetVersion; v++)
        {
            var scriptName = $"migrate_{v - 1}_to_{v}.sql";
            var scriptPath = Path.Combine(sqlDir, scriptName);
            var sql = await File.ReadAllTextAsync(scriptPath);

            await ExecuteSqlScript(conn, sql);

            // Each version is recorded right after its script. If a later script throws,
            // MAX(version) marks the last completed step and the next run resumes from there.
            await conn.ExecuteAsync(
                "INSERT INTO _schema_version (version, script_name) VALUES (@ver, @name)",
                new { ver = v, name = scriptName });

            currentVersion = v;
        }

        return MigrationResult.Ok(startVersion, currentVersion, $"Upgraded from version {startVersion} to {currentVersion}");
    }

    private static async Task ExecuteSqlScript(NpgsqlConnection conn, string sql)
    {
        // Strip psql-specific meta-commands (\set, \echo, \gexec) that Npgsql doesn't understand.
        var lines = sql.Split('\n');
        var filtered = new List<string>();
        foreach (var line in lines)
        {
            var trimmed = line.TrimStart();
            // The whole line is dropped only when its trimmed text starts with one of these
            // prefixes. "\set" needs a trailing space, and other backslash commands pass through
            // unchanged.
            if (trimmed.StartsWith("\\set ") || trimmed.StartsWith("\\echo ") || trimmed.StartsWith("\\gexec"))
                continue;
            filtered.Add(line);
        }
        var cleanSql = string.Join('\n', filtered);

        // The filtered script is sent as one command with a 120-second timeout.
        await using var cmd = new NpgsqlCommand(cleanSql, conn);
        cmd.CommandTimeout = 120;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Result of a migration attempt.
    /// </summary>
    public record MigrationResult(bool Success, int PreviousVersion, int CurrentVersion, string Message, string? Error = null)
    {
        public static MigrationResult Ok(int prev, int cur, string message) =>
            new(true, prev, cur, message);

        /// <summary>
        /// On failure the error text fills both Message and Error, and CurrentVersion equals
        /// PreviousVersion.
        /// </summary>
        public static MigrationResult Fail(int prev, string error) =>
            new(false, prev, prev, error, error);

        public static MigrationResult NoOp(int version, string message) =>
            new(true, version, version, message);
    }
}
