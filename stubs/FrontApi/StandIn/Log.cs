// Stand-in for the host's plug-in API, written for this project: the host log.
namespace Brarovo.Front.Api.StandIn;

/// <summary>Keeps every line ("INFO text", "WARN text", "ERROR text") and copies it to <see cref="Writer"/>.</summary>
internal sealed class Log : ILog
{
    private readonly object _gate = new();
    private readonly List<string> _lines = new();
    private TextWriter _writer;

    public TextWriter Writer
    {
        get { lock (_gate) return _writer; }
        set { lock (_gate) _writer = value; }
    }

    public IReadOnlyList<string> Lines
    {
        get { lock (_gate) return _lines.ToArray(); }
    }

    public void Info(string message) => Write("INFO", message);

    public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));

    public void Warn(string message) => Write("WARN", message);

    public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));

    public void Error(string message) => Write("ERROR", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

    public void Reset()
    {
        lock (_gate)
        {
            _lines.Clear();
            _writer = null;
        }
    }

    private void Write(string level, string message)
    {
        var line = level + " " + message;
        lock (_gate)
        {
            _lines.Add(line);
            _writer?.WriteLine(line);
        }
    }
}
