using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class WorkTimeSettingsExtensions
{
    /// <summary>
    /// The whole list is stored under this one key; Set replaces it entirely.
    /// </summary>
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    /// <summary>
    /// An empty list when none is set.
    /// </summary>
    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater)
    {
        // Callers may change the returned list and set it back without a null check.
        return updater.Get<List<CustomWorkTimeSettings>>(CustomWorkTimeKey) ?? new List<CustomWorkTimeSettings>();
    }

    public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> customWorkTimes)
    {
        updater.Set(CustomWorkTimeKey, customWorkTimes);
    }
}
