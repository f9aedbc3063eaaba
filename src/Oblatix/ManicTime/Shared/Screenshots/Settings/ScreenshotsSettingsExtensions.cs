using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Reads and writes the screenshot settings under the key "screenshots".
/// </summary>
public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    private static readonly ScreenshotsSettings Defaults = new(Enabled: false, Dir: null, SavePeriodInSeconds: null, KeepDays: null, false);

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        return snapshot.Get<ScreenshotsSettings>(Key) ?? Defaults;
    }

    public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater updater, ScreenshotsSettings settings)
    {
        updater.Set(Key, settings);
    }

    /// <summary>
    /// Turns screenshots on or off and keeps the other settings.
    /// </summary>
    public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater updater, bool enabled)
    {
        updater.Set(Key, (updater.Get<ScreenshotsSettings>(Key) ?? Defaults) with { Enabled = enabled });
    }
}
