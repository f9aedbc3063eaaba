using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
    WindowsUser Find(string username);
    WindowsUser FindBySecurityId(string securityIdentifier);
    Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken);
    IEnumerable<(IPrincipal principal, RegisteredGroupOption registeredGroupOption)> GetGroups(PrincipalContext principalContext, string username);
    string GetUserSid(string server, string domain, string username);
}
