using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A user is authorized over the fellow members of the teams they belong to.
/// </summary>
public class TeamMembersChecker
{
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserAccessor _userAccessor;

    public TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
    {
        _teamDatabase = teamDatabase;
        _userAccessor = userAccessor;
    }

    public async Task<IEnumerable<TeamMember>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = _userAccessor.User.UserId;
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        return teams
            .Where(a => a.Members.Any(m => m.UserId == userId))
            .SelectMany(a => a.Members)
            .Where(a => a.UserId != userId)
            .ToArray();
    }
}
