namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// One category's logger; writes each enabled entry, with its exception, through the writer.
/// </summary>
internal sealed class FileLogger : ILogger
{
    private readonly FileLoggerWriter _writer;
    private readonly string _category;

    public FileLogger(FileLoggerWriter writer, string category)
    {
        _writer = writer;
        _category = category;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        // Scopes add nothing to the entries. ILogger allows a null result here.
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Every level except None is written, so filtering is left to the logging configuration.
        return logLevel != LogLevel.None;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;

        var message = formatter(state, exception);
        if (exception != null)
            message += Environment.NewLine + exception;
        _writer.Write(logLevel.ToString(), _category, message);
    }
}
