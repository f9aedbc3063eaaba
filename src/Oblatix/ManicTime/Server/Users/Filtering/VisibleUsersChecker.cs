/*
 * Decides which users the current user may see, either all users or a given id list. An empty list
 * yields nothing. With multitenancy on, only the current user can appear. Otherwise users load
 * from the database and are returned unfiltered when the token grants ViewAllUsers. If not, they
 * are narrowed to the current user plus team members for whom that operation is authorized.
 */
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IUserAccessor userAccessor,
    IUserDatabase userDatabase,
    IMultitenancySettings multitenancySettings,
    TeamMembersChecker teamMembersChecker)
{
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck,
        CancellationToken cancellationToken = default)
    {
        // Null means "all users", so only a non-null empty array takes this shortcut.
        if (userIdsToCheck?.Length == 0)
            return Array.Empty<ServerUser>();

        if (multitenancySettings.Enabled)
        {
            // A null list compares as null != false, so it returns the current user. For example,
            // ids {4, 9} with current user 9 give [current user], and {4} gives an empty array.
            return userIdsToCheck?.Contains(userAccessor.User.UserId) != false
                ? new[] { userAccessor.User }
                : Array.Empty<ServerUser>();
        }

        // Asking only about oneself needs no database or permission lookup.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == userAccessor.User.UserId)
            return new[] { userAccessor.User };

        var users = userIdsToCheck == null
            ? await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        if (authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewAllUsers))
            return users;

        var otherTeamMembers = await teamMembersChecker
            .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewAllUsers, cancellationToken)
            .ConfigureAwait(false);

        // Appending the current user's id keeps them visible even when they belong to no team.
        var returnUserIds = otherTeamMembers.Select(a => a.UserId)
            .Append(userAccessor.User.UserId).ToHashSet();

        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
