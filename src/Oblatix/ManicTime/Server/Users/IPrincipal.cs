using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A directory principal through which a user is found: the user or one of its groups.
/// </summary>
public interface IPrincipal
{
    SecurityIdentifier Sid { get; }

    /// <summary>
    /// The user found.
    /// </summary>
    UserPrincipal UserPrincipal { get; }
}
