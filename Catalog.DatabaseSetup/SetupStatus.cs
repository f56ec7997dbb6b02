/*
 * Describes database readiness: a state, an optional error, a database name and a script path,
 * plus an OS-derived platform string.
 */
namespace Catalog.DatabaseSetup;

public enum SetupState
{
    Ready,
    SetupRequired,
    SetupInProgress,
    SetupFailed
}

public class SetupStatus
{
    public SetupState State { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Every non-Windows OS reports "linux", macOS included.
    /// </summary>
    public string Platform => OperatingSystem.IsWindows() ? "windows" : "linux";
    public string? SetupScriptPath { get; set; }
    public string? DatabaseName { get; set; }
}
