namespace Catalog.DatabaseSetup;

public class SetupResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public bool UserCreated { get; set; }
    public bool DatabaseCreated { get; set; }

    /// <summary>
    /// True when the failure indicates PostgreSQL itself is unreachable or still starting up
    /// (connection refused / timeout / "the database system is starting up"), as opposed to a
    /// hard, non-recoverable failure such as a bad password, missing sudo, or an unexpected
    /// server error. Drives whether init treats the database as transiently unavailable and
    /// retries, or routes straight to the setup UI.
    /// </summary>
    public bool Transient { get; set; }

    public static SetupResult Ok(string? message = null, bool userCreated = false, bool databaseCreated = false) =>
        new() { Success = true, Message = message, UserCreated = userCreated, DatabaseCreated = databaseCreated };

    public static SetupResult Fail(string error, bool transient = false) => new() { Success = false, Error = error, Transient = transient };
}
