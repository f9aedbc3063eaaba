using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log lines; they go to <see cref="Writer"/>, and nowhere while it is unset.
/// </summary>
public static class ApplicationLog
{
    private const string Category = "Application";

    public static FileLoggerWriter Writer { get; set; }

    public static void WriteInfo(string message)
    {
        Writer?.Write("Information", Category, message);
    }

    public static void WriteInfo(string format, params object[] args)
    {
        WriteInfo(string.Format(format, args));
    }

    public static void WriteInfo(ApplicationStopLogEntry entry)
    {
        WriteInfo(entry.ToString());
    }

    public static void WriteError(Exception e)
    {
        Writer?.Write("Error", Category, e.ToString());
    }
}
