namespace DashboardService.ModuleHosting;

/// <summary>
/// Where the module host finds the services.d manifests, and what it passes on to the modules.
/// </summary>
public sealed class ModuleHostOptions
{
    public string ServicesPath { get; set; } = "";
    public bool DevMode { get; set; }
    public int? DbPort { get; set; }
}
