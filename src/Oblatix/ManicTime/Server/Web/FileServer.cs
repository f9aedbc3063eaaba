using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

public static class FileServer
{
    /// <summary>
    /// The server serves no files of its own from disk, so there is nothing to prepare.
    /// </summary>
    public static void Initialize(GlobalAppSettings appSettings)
    {
    }
}
