using System.Diagnostics;
using Dapper;
using Npgsql;

namespace Catalog.DatabaseSetup;

/// <summary>
/// Handles first-launch database detection and automatic setup.
/// </summary>
public class DatabaseInitializer
{
    public const string CatalogUser = "catalog";
    public const string CatalogPassword = "Catalog1";

    /// <summary>
    /// Whether a plain connection to the given string succeeds. False on any failure
    /// (server down, auth refused, bad db, etc.).
    /// </summary>
    public virtual async Task<bool> TryConnectAsync(string connectionString)
    {
        try
        {
            await using var conn = new NpgsqlConnection(connectionString);
            await conn.OpenAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Ensures the given database and its catalog role are reachable, retrying through the
    /// transient window (PostgreSQL restarting / finishing recovery) until maxWait elapses, and
    /// auto-provisioning the role/database when PostgreSQL is already up.
    ///
    /// Ready = the catalog connection works right now.
    /// SetupRequired = PostgreSQL is unreachable after maxWait, or provisioning can't proceed
    /// without a password.
    ///
    /// This call only returns once it has a definitive answer; it never reports SetupInProgress.
    /// </summary>
    public async Task<SetupStatus> EnsureDatabaseReadyAsync(string databaseName, string connectionString,
        int? port, TimeSpan maxWait, Action<string>? log = null)
    {
        var deadline = DateTime.UtcNow + maxWait;
        var attempt = 0;
        while (true)
        {
            attempt++;

            if (await TryConnectAsync(connectionString))
                return Ready(databaseName);

            var result = await TryAutoSetupAsync(databaseName, port);
            if (result.Success)
            {
                if (await TryConnectAsync(connectionString))
                    return Ready(databaseName);
                result = SetupResult.Fail($"{result.Message}, but the {CatalogUser} connection still fails");
            }

            // A non-transient failure (bad password, PostgreSQL service absent, pg_hba refusing
            // loopback) doesn't get better with time — go straight to the setup UI.
            if (!result.Transient)
            {
                log?.Invoke($"database: setup required — {result.Error}");
                return SetupRequired(databaseName, result.Error);
            }

            // Transient: PostgreSQL is up but not ready (in recovery after an unclean shutdown, or
            // briefly restarting). Keep retrying until the caller's deadline.
            if (DateTime.UtcNow >= deadline)
            {
                log?.Invoke($"database: still not reachable after {maxWait.TotalSeconds:0}s (attempt {attempt}), giving up — {result.Error}");
                return SetupRequired(databaseName, result.Error);
            }

            log?.Invoke($"database: not ready yet (attempt {attempt}), retrying — {result.Error}");
            await DelayBetweenAttemptsAsync(attempt);
        }
    }

    /// <summary>Backoff between retry attempts; overridable so tests don't sit in real sleeps.</summary>
    protected virtual Task DelayBetweenAttemptsAsync(int attempt) =>
        Task.Delay(Math.Min(1000, 200 * attempt));

    private static SetupStatus Ready(string databaseName) => new()
    {
        State = SetupState.Ready,
        DatabaseName = databaseName
    };

    private static SetupStatus SetupRequired(string databaseName, string? error) => new()
    {
        State = SetupState.SetupRequired,
        Error = error,
        DatabaseName = databaseName
    };

    /// <summary>
    /// Tries to connect to PostgreSQL and create the catalog user + database.
    /// Tries postgres user without password first.
    /// Falls back to sudo -u postgres on non-Windows systems.
    /// </summary>
    public virtual async Task<SetupResult> TryAutoSetupAsync(string databaseName, int? port = null)
    {
        // First: try connecting as postgres without password
        var passwordlessResult = await TrySetupWithPostgresAsync(databaseName, password: null, port);
        if (passwordlessResult.Success)
            return passwordlessResult;

        if (!OperatingSystem.IsWindows())
        {
            // Fallback: sudo -u postgres
            var sudoResult = await TrySetupViaSudoAsync(databaseName, port);
            if (sudoResult.Success)
                return sudoResult;

            return SetupResult.Fail(
                $"Automatic setup failed. " +
                $"Passwordless postgres login: {passwordlessResult.Error}. " +
                $"sudo -u postgres psql: {sudoResult.Error}. " +
                $"Provide PostgreSQL admin credentials to continue.",
                transient: passwordlessResult.Transient);
        }

        return SetupResult.Fail(
            $"Automatic setup failed: {passwordlessResult.Error}. " +
            $"Provide PostgreSQL admin credentials to continue.",
            transient: passwordlessResult.Transient);
    }

    /// <summary>
    /// Sets up using the admin password provided by the user.
    /// </summary>
    public async Task<SetupResult> SetupWithPasswordAsync(string databaseName, string postgresPassword, int? port = null)
    {
        return await TrySetupWithPostgresAsync(databaseName, postgresPassword, port);
    }

    private async Task<SetupResult> TrySetupWithPostgresAsync(string databaseName, string? password, int? port = null)
    {
        try
        {
            GuardPortOnWindows(port);

            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = "127.0.0.1",
                Database = "postgres",
                Username = "postgres",
                Password = password ?? string.Empty,
                Timeout = 5
            };

            if (port.HasValue)
                builder.Port = port.Value;

            var connectionString = builder.ConnectionString;

            await using var conn = new NpgsqlConnection(connectionString);
            await conn.OpenAsync();

            // Check if user exists
            var userCreated = false;
            var userExists = await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM pg_roles WHERE rolname = @user)",
                new { user = CatalogUser });

            if (!userExists)
            {
                await conn.ExecuteAsync(
                    $"CREATE USER {CatalogUser} WITH PASSWORD '{CatalogPassword}' CREATEDB");
                userCreated = true;
            }

            // Check if database exists
            var dbCreated = false;
            var dbExists = await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS(SELECT 1 FROM pg_database WHERE datname = @db)",
                new { db = databaseName });

            if (!dbExists)
            {
                await conn.ExecuteAsync(
                    $"CREATE DATABASE {QuoteIdentifier(databaseName)} OWNER {CatalogUser}");
                dbCreated = true;
            }
            else
            {
                // Ensure the catalog user has full privileges on the DB
                await conn.ExecuteAsync(
                    $"GRANT ALL PRIVILEGES ON DATABASE {QuoteIdentifier(databaseName)} TO {CatalogUser}");
            }

            var message = (userCreated, dbCreated) switch
            {
                (true, true) => $"Created user '{CatalogUser}' and database '{databaseName}'",
                (true, false) => $"Created user '{CatalogUser}', database '{databaseName}' already exists",
                (false, true) => $"Created database '{databaseName}'",
                (false, false) => $"Database '{databaseName}' already exists"
            };

            return SetupResult.Ok(message, userCreated, dbCreated);
        }
        catch (InvalidOperationException ex)
        {
            // Port guard refused to proceed. Surface verbatim so the diagnostic reaches the
            // start-up console.
            return SetupResult.Fail(ex.Message, transient: false);
        }
        catch (NpgsqlException ex) when (ex.Message.Contains("password authentication failed") ||
                                        ex.Message.Contains("no password supplied"))
        {
            return SetupResult.Fail("PostgreSQL requires a password for the postgres user.");
        }
        catch (NpgsqlException ex) when (IsTransientDbError(ex))
        {
            // Server is up but not accepting connections right now — either still starting, or in
            // recovery (57P03 "the database system is starting up"). This is recoverable
            // by waiting; mark it transient so the retry loop waits instead of escalating to setup UI.
            return SetupResult.Fail("Cannot connect to PostgreSQL. Is the service running?",
                transient: true);
        }
        catch (Exception ex)
        {
            return SetupResult.Fail($"Database setup failed: {ex.Message}", transient: IsTransientDbError(ex));
        }
    }

    /// <summary>
    /// True for PostgreSQL conditions that resolve on their own once the server finishes starting
    /// or applying recovery: "database system is starting up" (57P03), "database is
    /// starting up", "connection refused" while the postmaster opens the socket, and generic
    /// connect/timeout failures during startup. We check SQLSTATE first, then fall back to the
    /// message text since some layers (Npgsql timeout, socket errors) don't carry a SQLSTATE.
    /// </summary>
    private static bool IsTransientDbError(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            // 57P03 = cannot_connect_now (server is starting up).
            if (current is PostgresException pg && pg.SqlState == "57P03")
                return true;

            var msg = current.Message;
            if (msg.Contains("starting up", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("the database system is", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Connection refused", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("could not connect", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("connection could not be established", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private async Task<SetupResult> TrySetupViaSudoAsync(string databaseName, int? port = null)
    {
        // Fallback path: pipe a structured psql script through `sudo -u postgres`. Connects as the
        // local postgres superuser via peer auth, so no password is needed. Idempotent — re-running
        // probes pg_roles / pg_database before issuing creates.
        try
        {
            var createDatabaseLiteral = QuoteLiteral($"CREATE DATABASE {QuoteIdentifier(databaseName)} OWNER {CatalogUser}");
            var setupScript = $@"
DO $$
BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '{CatalogUser}') THEN
        CREATE USER {CatalogUser} WITH PASSWORD '{CatalogPassword}' CREATEDB;
    END IF;
END
$$;

SELECT {createDatabaseLiteral}
WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = {QuoteLiteral(databaseName)})\gexec
";

            var portArg = port.HasValue ? $"-p {port.Value} " : string.Empty;

            var sudoPsi = new ProcessStartInfo
            {
                FileName = "sudo",
                Arguments = $"-u postgres psql {portArg}--no-psqlrc -v ON_ERROR_STOP=1",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = Process.Start(sudoPsi);
            if (process is null)
                return SetupResult.Fail("Failed to start sudo process");

            await process.StandardInput.WriteAsync(setupScript);
            process.StandardInput.Close();

            await process.WaitForExitAsync();

            if (process.ExitCode == 0)
                return SetupResult.Ok($"Database '{databaseName}' set up via sudo -u postgres", userCreated: true, databaseCreated: true);

            var error = await process.StandardError.ReadToEndAsync();
            return SetupResult.Fail($"sudo -u postgres psql failed: {error}");
        }
        catch (Exception ex)
        {
            return SetupResult.Fail($"sudo setup failed: {ex.Message}");
        }
    }

    private static string QuoteIdentifier(string? name) =>
        "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";

    private static string QuoteLiteral(string? value) =>
        "'" + (value ?? string.Empty).Replace("'", "''") + "'";

    /// <summary>
    /// Builds the connection string for the given database.
    /// </summary>
    public static string BuildConnectionString(string databaseName, int? port = null)
    {
        GuardPortOnWindows(port);

        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = "127.0.0.1",
            Database = databaseName,
            Username = CatalogUser,
            Password = CatalogPassword,
            Timeout = 5
        };

        if (port.HasValue)
            builder.Port = port.Value;

        return builder.ConnectionString;
    }

    /// <summary>
    /// Throws if a null/zero port is about to be embedded into a PostgreSQL connection string on
    /// Windows, instead of silently defaulting to 5432 and hitting whatever PostgreSQL instance
    /// listens there.
    /// </summary>
    private static void GuardPortOnWindows(int? port)
    {
        if (OperatingSystem.IsWindows() && (port is null || port.Value <= 0))
            throw new InvalidOperationException(
                "PostgreSQL port was not provided (--db-port). On Windows the Catalog desktop manages " +
                "a bundled PostgreSQL on a dedicated port; refusing to fall back to the default 5432. " +
                "This usually means the desktop could not start or hand off the database port — check " +
                "that the bundled PostgreSQL started.");
    }
}
