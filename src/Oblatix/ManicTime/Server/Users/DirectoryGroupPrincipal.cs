using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A group of a directory user as a principal of <see cref="IWindowsUserFinder.GetGroups"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class DirectoryGroupPrincipal : IPrincipal
{
    public DirectoryGroupPrincipal(Principal group, UserPrincipal user)
    {
        Sid = group.Sid;
        UserPrincipal = user;
    }

    public SecurityIdentifier Sid { get; }
    public UserPrincipal UserPrincipal { get; }
}
