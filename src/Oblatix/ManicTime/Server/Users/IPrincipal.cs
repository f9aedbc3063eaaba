using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A directory user as found through its groups.
/// </summary>
public interface IPrincipal
{
    SecurityIdentifier Sid { get; }

    /// <summary>
    /// The user found.
    /// </summary>
    UserPrincipal UserPrincipal { get; }
}
