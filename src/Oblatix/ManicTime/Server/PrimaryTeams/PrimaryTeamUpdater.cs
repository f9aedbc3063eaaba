using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
	public class PrimaryTeamUpdater
	{
		private readonly TeamDatabase _teamDatabase;
		private readonly IUserDatabase _userDatabase;
		private readonly UserService _userService;

		public PrimaryTeamUpdater(TeamDatabase teamDatabase, IUserDatabase userDatabase, UserService userService)
		{
			_teamDatabase = teamDatabase;
			_userDatabase = userDatabase;
			_userService = userService;
		}

		/// <summary>
		/// A user keeps a primary team that can still be primary for them; any other user gets the
		/// lowest-id team that can be, or none.
		/// </summary>
		public async Task UpdateAsync(CancellationToken cancellationToken)
		{
			// Sorted by id, so FirstOrDefault below picks the eligible team with the lowest id.
			var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
				.OrderBy(a => a.Id)
				.ToArray();
			var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

			foreach (var user in users)
			{
				var primaryTeam = teams.FirstOrDefault(a => a.Id == user.PrimaryTeamId);
				// A current team that no longer exists or no longer qualifies gets replaced.
				if (primaryTeam != null && primaryTeam.CanBePrimaryTeamForUser(user.UserId))
				{
					continue;
				}

				var newPrimaryTeamId = teams.FirstOrDefault(a => a.CanBePrimaryTeamForUser(user.UserId))?.Id;
				// Writes only on a change, so a user with no eligible team and no current team is
				// left untouched.
				if (newPrimaryTeamId != user.PrimaryTeamId)
				{
					await _userService.SetPrimaryTeamAsync(user.UserId, newPrimaryTeamId, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
