namespace DashboardService;

/// <summary>
/// Keeps the last <c>maxEntries</c> lines written to the console.
/// </summary>
public class LogBuffer(int maxEntries)
{
    private readonly Queue<string> _lines = new();
    private readonly object _lock = new();

    public void Add(string line)
    {
        lock (_lock)
        {
            _lines.Enqueue(line);
            if (_lines.Count > maxEntries)
                _lines.Dequeue();
        }
    }
}
