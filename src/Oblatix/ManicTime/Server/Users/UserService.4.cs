using Oblatix.ManicTime.Server.Users.Licensing;
using Oblatix.ManicTime.Server.UserManager;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task("UserService.GetOrCreateUserAsync");

        using var _ = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        {
            var existingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All
                .WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

            var serverUser = existingUsers.SingleOrDefault();
            if (serverUser == null)
            {
                if (userSource.GetType() == typeof(ManicTimeUser))
                    throw new UserNotFoundException();

                using var creating = Profiler.Task("CreateUser");

                var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

                serverUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails?.Name ?? "", userDetails?.Email, null, null, null, null, 0, null);

                if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                    serverUser = serverUser.Archive();

                serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

                return new GetOrCreateUserResult(serverUser, false);
            }
            else if (serverUser.Username != (userSource.Username ?? ""))
            {
                // Username has changed since the user was last recognised.
                serverUser = await _userDatabase.SaveAsync(serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey, null), cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(serverUser, true);
        }
        
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task("UserService.GetOrCreateUsersAsync");

        var result = new List<ServerUser>();
        foreach (var userSource in userSources)
            result.Add((await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false)).ServerUser);
        return result.ToArray();
    }

    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var profiling = Profiler.Task("UserService.LockUserAsync");

        var lockableUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(lockableUser.LockSecret))
            throw new ArgumentException("LockUser arguments are missing.");

        var matchingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All
            .WithUserTypeAndKey(lockableUser.UserType, lockableUser.UserKey), cancellationToken).ConfigureAwait(false);
        var existingUser = matchingUsers.SingleOrDefault();
        if (existingUser is null) return null;

        var lockedUser = existingUser.Lock(TripleDesCipher.Encrypt(lockableUser.LockSecret));
        return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        var license = _licenseReader.GetLicenseInformation();

        var currentUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);

        var allowedUsersCount = license?.Limits.MaxUsersCount ?? 1;

        return currentUsers.Length < allowedUsersCount;
    }
}
