using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

public static class FileServer
{
    /// <summary>
    /// The folder under which the server's own files live: the data folder.
    /// </summary>
    public static string RootDir { get; private set; }

    public static void Initialize(GlobalAppSettings appSettings)
    {
        RootDir = appSettings.GetSnapshot().DataDir();
    }
}
