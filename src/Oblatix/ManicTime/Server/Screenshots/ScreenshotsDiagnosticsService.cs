using System.Globalization;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService
{
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Removes the deleted user's screenshots: the folder named by the user id in the screenshot
    /// folder.
    /// </summary>
    public Task RecalculateDeletedUserScreenshotsAsync(int userId, ScreenshotTimeZoneService screenshotTimeZoneService, CancellationToken cancellationToken)
    {
        // No screenshot folder configured means there is nothing to remove.
        var dir = _globalAppSettings.GetSnapshot().GetScreenshotsSettings().Dir;
        if (string.IsNullOrEmpty(dir))
            return Task.CompletedTask;

        // Invariant culture keeps the folder name plain digits, so user 42 maps to the folder "42"
        // under the screenshot folder.
        var userDir = Path.Combine(dir, userId.ToString(CultureInfo.InvariantCulture));
        // A user with no folder is a no-op; the recursive delete also removes nested files and
        // folders.
        if (Directory.Exists(userDir))
            Directory.Delete(userDir, true);

        return Task.CompletedTask;
    }
}
