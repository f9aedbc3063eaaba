using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The key of a Windows account is its SID, the same in any case.
/// </summary>
public static class WindowsUserKeyExtensions
{
    public static string WindowsUserKey(this ServerUser user, GlobalAppSettings globalAppSettings)
    {
        return user.UserKey?.ToUpperInvariant();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static string WindowsUserKey(this WindowsUser user, GlobalAppSettings globalAppSettings)
    {
        return user.UserKey?.ToUpperInvariant();
    }
}
