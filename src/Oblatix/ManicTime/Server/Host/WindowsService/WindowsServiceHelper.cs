using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName => "Server";

    /// <summary>
    /// Logs, when run by the service manager, the service and the data folder it serves.
    /// </summary>
    public static void Initialize(GlobalAppSettings appSettings)
    {
        if (!Environment.UserInteractive)
            ApplicationLog.WriteInfo("Windows service {0}, data folder {1}", ServiceName, appSettings.GetSnapshot().DataDir());
    }
}
