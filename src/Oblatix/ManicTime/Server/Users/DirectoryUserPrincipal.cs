using System.DirectoryServices.AccountManagement;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A directory user as a principal of <see cref="IWindowsUserFinder.GetGroups"/>.
/// </summary>
[DirectoryObjectClass("user")]
[DirectoryRdnPrefix("CN")]
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class DirectoryUserPrincipal : UserPrincipal, IPrincipal
{
    public DirectoryUserPrincipal(PrincipalContext context)
        : base(context)
    {
    }

    public UserPrincipal UserPrincipal => this;

    public static DirectoryUserPrincipal Find(PrincipalContext context, string username)
    {
        // The library builds instances of the type passed, so the cast holds. The result is null
        // when no user has that name.
        return (DirectoryUserPrincipal)FindByIdentityWithType(context, typeof(DirectoryUserPrincipal), username);
    }
}
