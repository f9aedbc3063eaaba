using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do to one user: nobody deletes or locks themselves, password
/// operations exist only under the server's own authentication, and a locked user is unlocked
/// only while the user count is below the licence's limit.
/// </summary>
public class UserAllowedOperationsBuilder
{
    private readonly string _authenticationType;
    private readonly int _currentUserId;
    private readonly bool _belowLicenseLimit;

    public UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool belowLicenseLimit)
    {
        _authenticationType = authenticationType;
        _currentUserId = currentUserId;
        _belowLicenseLimit = belowLicenseLimit;
    }

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation> { ServerUserOperation.SetPrimaryTeam };
        var isCurrentUser = user.UserId == _currentUserId;

        if (!isCurrentUser)
            operations.Add(ServerUserOperation.Delete);
        if (!isCurrentUser && !user.IsLocked)
            operations.Add(ServerUserOperation.Lock);
        if (user.IsLocked && _belowLicenseLimit)
            operations.Add(ServerUserOperation.Unlock);

        if (_authenticationType == ManicTimeInternalIdentityNames.AuthenticationTypeManicTime)
        {
            operations.Add(ServerUserOperation.ForgetPassword);
            operations.Add(ServerUserOperation.ResetPassword);
        }

        return operations;
    }
}
