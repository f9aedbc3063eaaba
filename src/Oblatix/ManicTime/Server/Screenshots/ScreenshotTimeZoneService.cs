using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Handed to the screenshot diagnostics, made from the timelines and the server's time zone,
/// which it does not keep.
/// </summary>
public class ScreenshotTimeZoneService
{
    public ScreenshotTimeZoneService(IEnumerable<Timeline> timelines, DateTimeZone defaultTimeZone, ILogger logger)
    {
    }
}
