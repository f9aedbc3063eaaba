namespace Oblatix.ManicTime.Shared.Exceptions;

public class UnhandledException : Exception
{
    /// <summary>
    /// The original failure stays reachable as InnerException.
    /// </summary>
    public UnhandledException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
