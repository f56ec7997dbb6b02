namespace Catalog.Dashboard;

/// <summary>
/// Console logger of a module: every line is written as "[name] message".
/// </summary>
public sealed class CatalogLogger(string name)
{
    public void Info(string message) => Console.WriteLine($"[{name}] {message}");

    public void Warn(string message) => Console.WriteLine($"[{name}] {message}");
}
