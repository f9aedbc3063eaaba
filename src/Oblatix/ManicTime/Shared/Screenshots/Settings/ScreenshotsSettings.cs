namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Screenshot settings of the server. A null Dir means the default folder, null KeepDays no day limit;
/// Configured is true once an administrator has saved them.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string Dir, int? SavePeriodInSeconds, int? KeepDays, bool Configured);
