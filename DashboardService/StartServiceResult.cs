namespace DashboardService;

/// <summary>
/// Outcome of starting the dashboard service: whether it is running and a status message.
/// </summary>
public readonly record struct StartServiceResult(bool Running, string Status);
