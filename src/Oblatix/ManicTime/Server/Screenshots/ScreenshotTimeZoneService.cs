using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Handed to the screenshot diagnostics with the timelines and the server's time zone; nothing
/// here reads them yet.
/// </summary>
public class ScreenshotTimeZoneService
{
    public ScreenshotTimeZoneService(IEnumerable<Timeline> timelines, DateTimeZone defaultTimeZone, ILogger logger)
    {
    }
}
