namespace Oblatix.ManicTime.Shared.Screenshots;

public class ScreenshotStorageConfigurationService
{
    /// <summary>
    /// Where screenshots are kept unless configured otherwise; set once at start.
    /// </summary>
    public static string DefaultProviderName { get; set; }
}
