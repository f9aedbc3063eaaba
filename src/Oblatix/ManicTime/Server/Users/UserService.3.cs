using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var t = Profiler.Task();

        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
            throw new ArgumentException("ForgetPassword arguments are missing.");

        var existingUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (existingUser == null || !string.IsNullOrEmpty(existingUser.LockSecret))
            return null;

        var forgettedUser = existingUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
        return await _userDatabase.SaveAsync(forgettedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken = default)
    {
        string authType;
        bool aboveLicenseLimit;

        authType = _globalAppSettings.GetSnapshot().AuthenticationType();
        aboveLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authType, currentUserId, aboveLicenseLimit));

        return users.ToDictionary(
            x => x.UserId,
            usersOperationBuilder.GetAllowedOperationsForUser
        );
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profilerTask = Profiler.Task();

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);

        return users.SingleOrDefault();
    }
}
