namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to server.log in the logs folder, creating the folder when missing; also the
/// logging provider that sends ILogger output to that file.
/// </summary>
public class FileLoggerWriter : ILoggerProvider
{
    private readonly object _syncRoot = new();
    private readonly string _logsDir;

    public FileLoggerWriter(string logsDir)
    {
        _logsDir = logsDir;
    }

    private string FilePath => Path.Combine(_logsDir, "server.log");

    public void Write(string level, string category, string message)
    {
        var line = DateTime.UtcNow.ToString("O") + " " + level + " " + category + ": " + message + Environment.NewLine;
        lock (_syncRoot)
        {
            Directory.CreateDirectory(_logsDir);
            File.AppendAllText(FilePath, line);
        }
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(this, categoryName);
    }

    public void Dispose()
    {
    }
}
