/*
 * Keeps recent log entries in a fixed-size in-memory ring, pushes each new entry to live filtered
 * subscriber channels, and queues it for a background task that appends JSON lines to per-service
 * files. Add writes the ring and notifies subscribers under one lock, then hands the entry to a
 * bounded file channel. GetEntries reads the ring oldest-first under the same lock, while
 * Subscribe and Unsubscribe change the subscriber list. The file loop keeps one writer per
 * service, flushes every line and rotates a file once it reaches the size limit. DisposeAsync
 * completes the file channel and cancels the loop.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace DashboardService;

/// <summary>
/// The property attributes give the record lowercase JSON names whenever the record itself is
/// serialized.
/// </summary>
public record LogEntry(
    [property: JsonPropertyName("timestamp")] DateTimeOffset Timestamp,
    [property: JsonPropertyName("service")] string Service,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("message")] string Message);

public class LogStore : IAsyncDisposable
{
    /// <summary>
    /// The ring holds at most ringCapacity entries; once full, each Add overwrites the oldest slot.
    /// </summary>
    private readonly LogEntry[] _ring;
    /// <summary>
    /// _head is the slot the next Add writes, and _count grows up to the ring length and then stays
    /// there.
    /// </summary>
    private int _head;
    private int _count;
    private readonly object _ringLock = new();

    /// <summary>
    /// Both channel ends are kept so that Unsubscribe can find a subscription by the reader the
    /// caller holds and complete its writer.
    /// </summary>
    private record LogSubscription(ChannelReader<LogEntry> Reader, ChannelWriter<LogEntry> Writer, string? ServiceFilter, string? MinLevel);
    private readonly List<LogSubscription> _subscribers = [];

    private readonly Channel<LogEntry> _fileWriteChannel;
    private readonly Task _fileWriterTask;
    private readonly CancellationTokenSource _cts = new();

    private readonly string _logDirectory;
    private readonly long _maxFileSize;
    private readonly int _maxRotations;

    public LogStore(string logDirectory, int ringCapacity = 10000, long maxFileSize = 10 * 1024 * 1024, int maxRotations = 3)
    {
        // ringCapacity must be positive, because Add and GetEntries take indexes modulo the array
        // length.
        _ring = new LogEntry[ringCapacity];
        _logDirectory = logDirectory;
        _maxFileSize = maxFileSize;
        _maxRotations = maxRotations;

        // With DropOldest, Add never blocks on the file queue, and under a burst beyond 5000
        // queued entries the oldest unwritten ones are discarded. Only FileWriterLoopAsync reads
        // this channel, hence SingleReader.
        _fileWriteChannel = Channel.CreateBounded<LogEntry>(new BoundedChannelOptions(5000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleWriter = false,
            SingleReader = true
        });

        // The writer loop starts with the store and runs until DisposeAsync completes the channel
        // or cancels the token.
        _fileWriterTask = Task.Run(() => FileWriterLoopAsync(_cts.Token));
    }

    public void Add(LogEntry entry)
    {
        lock (_ringLock)
        {
            _ring[_head] = entry;
            // Example with capacity 3: head 2 writes slot 2 and wraps head to 0, so the next entry
            // overwrites slot 0.
            _head = (_head + 1) % _ring.Length;
            if (_count < _ring.Length) _count++;

            // Notify live subscribers, removing dead channels.
            for (int i = _subscribers.Count - 1; i >= 0; i--)
            {
                var sub = _subscribers[i];
                if (MatchesFilter(entry, sub.ServiceFilter, sub.MinLevel))
                {
                    if (!sub.Writer.TryWrite(entry))
                    {
                        _subscribers.RemoveAt(i);
                    }
                }
            }
        }

        // This is outside the lock; the return value is ignored because a DropOldest queue only
        // refuses after DisposeAsync has completed it.
        _fileWriteChannel.Writer.TryWrite(entry);
    }

    public LogEntry[] GetEntries(string? service = null, int tail = 100, string? minLevel = null)
    {
        lock (_ringLock)
        {
            var result = new List<LogEntry>();
            // start is the oldest stored entry. For example, capacity 5, head 2 and count 5 give
            // start 2, while head 3 and count 3 give start 0.
            var start = (_head - _count + _ring.Length) % _ring.Length;

            for (int i = 0; i < _count; i++)
            {
                var entry = _ring[(start + i) % _ring.Length];
                if (MatchesFilter(entry, service, minLevel))
                {
                    result.Add(entry);
                }
            }

            // A tail of zero or less returns every match. With 250 matches and tail 100, GetRange
            // returns indexes 150 to 249, the newest 100 in order.
            if (tail > 0 && result.Count > tail)
            {
                return result.GetRange(result.Count - tail, tail).ToArray();
            }

            return result.ToArray();
        }
    }

    public ChannelReader<LogEntry> Subscribe(string? serviceFilter = null, string? minLevel = null)
    {
        // Each subscriber gets its own 1000-entry buffer, so a slow reader loses its oldest unread
        // entries rather than holding up Add.
        var ch = Channel.CreateBounded<LogEntry>(new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleWriter = false,
            SingleReader = true
        });

        lock (_ringLock)
        {
            _subscribers.Add(new LogSubscription(ch.Reader, ch.Writer, serviceFilter, minLevel));
        }

        return ch.Reader;
    }

    public void Unsubscribe(ChannelReader<LogEntry> reader)
    {
        lock (_ringLock)
        {
            for (int i = _subscribers.Count - 1; i >= 0; i--)
            {
                if (_subscribers[i].Reader == reader)
                {
                    // Completing the writer ends the reader's pending and future reads once any
                    // buffered entries are consumed.
                    _subscribers[i].Writer.TryComplete();
                    _subscribers.RemoveAt(i);
                    break;
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing stops further entries from being queued, and cancelling then ends the loop's
        // read without waiting for the queue to drain.
        _fileWriteChannel.Writer.TryComplete();
        _cts.Cancel();
        try
        {
            // The wait is capped at five seconds; a timeout or loop exception is swallowed so
            // disposal still disposes the token source.
            await _fileWriterTask.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Ignore timeout/cancel
        }
        _cts.Dispose();
    }

    // ================================================================
    // File writer background task
    // ================================================================

    private async Task FileWriterLoopAsync(CancellationToken ct)
    {
        // Writers are keyed by service name, owned only by this loop, and disposed in the finally
        // block.
        var writers = new Dictionary<string, StreamWriter>();

        try
        {
            await foreach (var entry in _fileWriteChannel.Reader.ReadAllAsync(ct))
            {
                try
                {
                    var service = entry.Service;
                    if (!writers.TryGetValue(service, out var writer) || writer.BaseStream == null)
                    {
                        writer = OpenLogFile(service);
                        writers[service] = writer;
                    }

                    // Write as JSON
                    var jsonLine = JsonSerializer.Serialize(new
                    {
                        timestamp = entry.Timestamp.ToString("o"),
                        service = entry.Service,
                        source = entry.Source,
                        level = entry.Level,
                        message = entry.Message
                    }, JsonOptions);

                    await writer.WriteLineAsync(jsonLine);
                    // Flushing every line makes BaseStream.Length reflect what is on disk for the
                    // size check below.
                    await writer.FlushAsync(ct);

                    // Rotate if too large
                    if (writer.BaseStream.Length >= _maxFileSize)
                    {
                        // The writer is disposed first so the file is closed before RotateLogFile
                        // moves it, then a fresh file is opened under the original name.
                        await writer.DisposeAsync();
                        RotateLogFile(service);
                        writers[service] = OpenLogFile(service);
                    }
                }
                catch (Exception ex)
                {
                    // A failure affects only this entry; the loop reports it and carries on with
                    // the next one.
                    Console.Error.WriteLine($"[LogStore] File write error: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown
        }
        finally
        {
            foreach (var writer in writers.Values)
            {
                try { await writer.DisposeAsync(); } catch { }
            }
        }
    }

    /// <summary>
    /// Files live at &lt;logDirectory&gt;/&lt;service&gt;/&lt;service&gt;.log and are opened for
    /// append, so existing content survives a restart.
    /// </summary>
    private StreamWriter OpenLogFile(string service)
    {
        var serviceDir = Path.Combine(_logDirectory, service);
        Directory.CreateDirectory(serviceDir);
        var logPath = Path.Combine(serviceDir, $"{service}.log");
        return new StreamWriter(logPath, append: true) { AutoFlush = false };
    }

    /// <summary>
    /// With maxRotations 3, a rotation deletes .3, moves .2 to .3 and .1 to .2, and renames the
    /// live file to .1, leaving at most three old files.
    /// </summary>
    private void RotateLogFile(string service)
    {
        var serviceDir = Path.Combine(_logDirectory, service);
        var logPath = Path.Combine(serviceDir, $"{service}.log");

        // Delete oldest rotation
        var oldest = $"{logPath}.{_maxRotations}";
        if (File.Exists(oldest)) File.Delete(oldest);

        // Shift rotations: .2 -> .3, .1 -> .2
        for (int i = _maxRotations - 1; i >= 1; i--)
        {
            var src = $"{logPath}.{i}";
            var dst = $"{logPath}.{i + 1}";
            if (File.Exists(src)) File.Move(src, dst);
        }

        // Move current to .1
        if (File.Exists(logPath)) File.Move(logPath, $"{logPath}.1");
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// A null filter matches everything. Service names compare case-insensitively, and a minLevel
    /// keeps entries at or above that priority.
    /// </summary>
    private static bool MatchesFilter(LogEntry entry, string? serviceFilter, string? minLevel)
    {
        if (serviceFilter != null &&
            !entry.Service.Equals(serviceFilter, StringComparison.OrdinalIgnoreCase))
            return false;

        if (minLevel != null)
        {
            var entryLevel = LevelPriority(entry.Level);
            var minLevelPriority = LevelPriority(minLevel);
            if (entryLevel < minLevelPriority) return false;
        }

        return true;
    }

    /// <summary>
    /// Matching ignores case, and any unknown level ranks as info. For example, "trace" passes a
    /// "debug" or "info" minimum but not "warn".
    /// </summary>
    private static int LevelPriority(string level) => level.ToLowerInvariant() switch
    {
        "debug" => 0,
        "info" => 1,
        "warn" => 2,
        "error" => 3,
        _ => 1
    };
}
