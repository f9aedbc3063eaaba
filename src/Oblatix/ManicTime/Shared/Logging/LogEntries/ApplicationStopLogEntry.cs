namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

/// <summary>
/// The last entry of a run: the process is stopping.
/// </summary>
public class ApplicationStopLogEntry
{
    public override string ToString()
    {
        return "Application stopped.";
    }
}
