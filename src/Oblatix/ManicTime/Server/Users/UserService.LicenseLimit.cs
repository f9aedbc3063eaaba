/*
 * Checks whether the number of non-archived users is still strictly below the maximum user count
 * that the license allows.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{

    private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        var license = _licenseReader.GetLicenseStatus();

        var currentUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

        // Without a license status the limit falls back to 1, so the check passes only while there
        // are no non-archived users (0 < 1).
        var allowedUsersCount = license?.Limits.MaxUsersCount ?? 1;

        return currentUsers.Length < allowedUsersCount;
    }
}
