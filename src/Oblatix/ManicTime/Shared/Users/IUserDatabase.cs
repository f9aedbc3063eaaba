using Oblatix.ManicTime.Server.Users;
using SearchOption = Oblatix.ManicTime.Server.Users.SearchOption;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The user store. Users marked as deleted are left out of every read except
/// <see cref="GetUserIdsToRemoveAsync"/>.
/// </summary>
public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    Task<ServerUser> GetAsync(int userId, CancellationToken cancellationToken);
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
    Task<List<ServerUser>> ListAsync(CancellationToken cancellationToken);
    Task<IEnumerable<ListedUser>> ListManicTimeUsersAsync(ListUsersOptions options, SearchOption usernames, SearchOption originalUsernames, CancellationToken cancellationToken = default);
    Task<ServerUser> GetManicTimeUserAsync(string username, ListUsersOptions options = null, CancellationToken cancellationToken = default);
    Task<bool> ExistsUserAsync(string username, CancellationToken cancellationToken, string originalUsername);

    Task<ServerUser> CreateAsync(IUserSource source, CancellationToken cancellationToken = default);
    Task<IEnumerable<ServerUser>> CreateManyAsync(IEnumerable<IUserSource> sources, CancellationToken cancellationToken = default);
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
    Task<ServerUser> UpdateAsync(ServerUser user, CancellationToken cancellationToken);

    /// <summary>
    /// Null when the user is missing or its lock state is not <paramref name="userIsLockedBefore"/>.
    /// </summary>
    Task<ServerUser> UpdateIsLockedAsync(int userId, bool isLocked, IEnumerable<BadUserLogin> badLogins, bool userIsLockedBefore, CancellationToken cancellationToken);

    /// <summary>
    /// Null when the user is missing, or has a password and <paramref name="overridePasswordIfNotNull"/> is false.
    /// </summary>
    Task<ServerUser> UpdatePasswordAsync(int userId, string password, bool overridePasswordIfNotNull, CancellationToken cancellationToken);

    /// <summary>
    /// Marks the user as deleted; its references in other stores go with
    /// <see cref="GetUserIdsToRemoveAsync"/>.
    /// </summary>
    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    Task<(int[] DeletedUserIds, int[] ExistingUserIds)> GetUserIdsToRemoveAsync(CancellationToken cancellationToken);
}
