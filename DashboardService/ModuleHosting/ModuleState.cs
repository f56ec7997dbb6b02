namespace DashboardService.ModuleHosting;

/// <summary>
/// Lifecycle state of a managed module.
/// </summary>
public enum ModuleState
{
    NotInstalled,
    Stopped,
    Starting,
    Running,
    Adopted,
    Failed,
}
