/*
 * Tees console output: every non-empty write goes straight to the inner writer, while characters
 * gather until a newline hands the pending line, minus a trailing carriage return, to the buffer.
 * Text after the last newline waits until a later write ends it.
 */
using System.Text;

namespace DashboardService;

/// <summary>
/// Console writer that passes everything on to <c>inner</c> and adds each finished line to the
/// <see cref="LogBuffer"/>.
/// </summary>
public class LogWriter(TextWriter inner, LogBuffer buffer) : TextWriter
{
    private readonly StringBuilder _line = new();

    public override Encoding Encoding => inner.Encoding;

    public override void Write(char value) => Write(value.ToString());

    public override void Write(char[] chars, int index, int count) => Write(new string(chars, index, count));

    public override void Write(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;
        // One lock keeps concurrent writes from interleaving in inner or in the pending line.
        lock (_line)
        {
            inner.Write(value);
            foreach (var c in value)
            {
                if (c != '\n')
                {
                    _line.Append(c);
                    continue;
                }
                buffer.Add(_line.ToString().TrimEnd('\r'));
                _line.Clear();
            }
        }
    }

    public override void Flush() => inner.Flush();
}
