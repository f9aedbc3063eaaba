using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The time zones of the users' screenshots, made from the timelines and the server's time zone
/// and handed to the screenshot diagnostics; it keeps none of them.
/// </summary>
public class ScreenshotTimeZoneService
{
    public ScreenshotTimeZoneService(IEnumerable<Timeline> timelines, DateTimeZone defaultTimeZone, ILogger logger)
    {
    }
}
