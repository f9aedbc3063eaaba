using System.Globalization;
using System.Text.Json;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The user store over the document collection "users", one document a user keyed by its id.
/// Deleting marks a user as deleted; the mark keeps its id for removing its references elsewhere.
/// Nothing archives a user here, so every query holds no archived users.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private const string Collection = "users";

    private readonly DocumentDatabase _documentDatabase;
    private readonly TimeProvider _timeProvider;

    public UserDatabase(DocumentDatabase documentDatabase, TimeProvider timeProvider)
    {
        _documentDatabase = documentDatabase;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Null query fields match every user; fields that are set compare ignoring case. Deleted users
    /// are never returned.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        var users = await ReadUsersAsync(cancellationToken).ConfigureAwait(false);
        return users
            .Where(a => query.UserType == null || string.Equals(a.UserType, query.UserType, StringComparison.OrdinalIgnoreCase))
            .Where(a => query.UserKey == null || string.Equals(a.UserKey, query.UserKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    public async Task<ServerUser> GetAsync(int userId, CancellationToken cancellationToken)
    {
        var user = await _documentDatabase.GetAsync<ServerUser>(Collection, Key(userId), cancellationToken).ConfigureAwait(false);
        // A deleted user reads as absent, so every method built on this one treats it as gone.
        return user is { Deleted: false } ? user : null;
    }

    public async Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken)
    {
        return (await ReadUsersAsync(cancellationToken).ConfigureAwait(false)).ToArray();
    }

    /// <summary>
    /// Ids with no live user are left out, and a repeated id still returns its user once.
    /// </summary>
    public async Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
    {
        var users = await ReadUsersAsync(cancellationToken).ConfigureAwait(false);
        return users.Where(a => userIds.Contains(a.Id)).ToArray();
    }

    public Task<List<ServerUser>> ListAsync(CancellationToken cancellationToken)
    {
        return ReadUsersAsync(cancellationToken);
    }

    public async Task<IEnumerable<ListedUser>> ListManicTimeUsersAsync(ListUsersOptions options, SearchOption usernames, SearchOption originalUsernames, CancellationToken cancellationToken = default)
    {
        var users = await ReadUsersAsync(cancellationToken).ConfigureAwait(false);
        // A user matches when any selected column matches; with Columns None nothing does.
        return users
            .Where(a => (options.Columns.HasFlag(ColumnsUsedBySearch.Username) && usernames.Matches(a.Username, options.CaseSensitive))
                        || (options.Columns.HasFlag(ColumnsUsedBySearch.OriginalUsername) && originalUsernames.Matches(a.OriginalUsername, options.CaseSensitive)))
            .Select(a => new ListedUser(a.Username, a.OriginalUsername, a))
            .ToList();
    }

    public async Task<ServerUser> GetManicTimeUserAsync(string username, ListUsersOptions options = null, CancellationToken cancellationToken = default)
    {
        // Only the user name column is searched, since the empty original-name option matches
        // nothing. Users come ordered by id, so among names differing only in case, the lowest id
        // wins.
        var users = await ListManicTimeUsersAsync(new ListUsersOptions(ColumnsUsedBySearch.Username, options?.CaseSensitive ?? false),
            new SearchOption(username), new SearchOption(), cancellationToken).ConfigureAwait(false);
        return users.FirstOrDefault()?.User;
    }

    public async Task<bool> ExistsUserAsync(string username, CancellationToken cancellationToken, string originalUsername)
    {
        // True when the user name or the original name of any live user matches, ignoring case.
        var users = await ListManicTimeUsersAsync(new ListUsersOptions(ColumnsUsedBySearch.Username | ColumnsUsedBySearch.OriginalUsername),
            new SearchOption(username), new SearchOption(originalUsername), cancellationToken).ConfigureAwait(false);
        return users.Any();
    }

    public async Task<ServerUser> CreateAsync(IUserSource source, CancellationToken cancellationToken = default)
    {
        // Domain prefers PreferredDomain. AdditionalData is stored as JSON text, with null staying
        // null. DateCreated is UTC from the TimeProvider.
        var user = new ServerUser
        {
            Id = await _documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false),
            UserType = source.UserType,
            UserKey = source.UserKey,
            Username = source.Username,
            OriginalUsername = source.OriginalUsername,
            DisplayName = source.DisplayName,
            Domain = source.PreferredDomain ?? source.Domain,
            ObjectSid = source.ObjectGuid,
            IsValid = source.IsValid,
            AdditionalData = source.AdditionalData == null ? null : JsonSerializer.Serialize(source.AdditionalData),
            DateCreated = _timeProvider.GetUtcNow().UtcDateTime
        };
        return await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IEnumerable<ServerUser>> CreateManyAsync(IEnumerable<IUserSource> sources, CancellationToken cancellationToken = default)
    {
        var users = new List<ServerUser>();
        // Users are created one at a time in input order, so ids rise with the input. A failure
        // leaves the users before it saved.
        foreach (var source in sources)
            users.Add(await CreateAsync(source, cancellationToken).ConfigureAwait(false));
        return users;
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await _documentDatabase.SaveAsync(Collection, Key(user.Id), user, cancellationToken).ConfigureAwait(false);
        return user;
    }

    public Task<ServerUser> UpdateAsync(ServerUser user, CancellationToken cancellationToken)
    {
        return SaveAsync(user, cancellationToken);
    }

    public async Task<ServerUser> UpdateIsLockedAsync(int userId, bool isLocked, IEnumerable<BadUserLogin> badLogins, bool userIsLockedBefore, CancellationToken cancellationToken)
    {
        var user = await GetAsync(userId, cancellationToken).ConfigureAwait(false);
        // Changes nothing and returns null when the user is gone or its lock state is no longer
        // what the caller read.
        if (user == null || user.IsLocked != userIsLockedBefore)
            return null;

        user.IsLocked = isLocked;
        return await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> UpdatePasswordAsync(int userId, string password, bool overridePasswordIfNotNull, CancellationToken cancellationToken)
    {
        var user = await GetAsync(userId, cancellationToken).ConfigureAwait(false);
        // An existing password is kept, and null returned, unless overridePasswordIfNotNull is
        // set.
        if (user == null || (user.Password != null && !overridePasswordIfNotNull))
            return null;

        user.Password = password;
        return await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Marks rather than removes; an unknown or already deleted user is a no-op.
        var user = await GetAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user == null)
            return;

        user.Deleted = true;
        await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<(int[] DeletedUserIds, int[] ExistingUserIds)> GetUserIdsToRemoveAsync(CancellationToken cancellationToken)
    {
        // Reads the documents directly, so deleted users are included.
        var users = await _documentDatabase.GetAllAsync<ServerUser>(Collection, cancellationToken).ConfigureAwait(false);
        return (users.Where(a => a.Deleted).Select(a => a.Id).ToArray(), users.Where(a => !a.Deleted).Select(a => a.Id).ToArray());
    }

    private async Task<List<ServerUser>> ReadUsersAsync(CancellationToken cancellationToken)
    {
        var users = await _documentDatabase.GetAllAsync<ServerUser>(Collection, cancellationToken).ConfigureAwait(false);
        // Ordering by id fixes which user FirstOrDefault picks among several matches.
        return users.Where(a => !a.Deleted).OrderBy(a => a.Id).ToList();
    }

    private static string Key(int userId)
    {
        // Invariant culture keeps keys as plain digits whatever the thread culture.
        return userId.ToString(CultureInfo.InvariantCulture);
    }
}
