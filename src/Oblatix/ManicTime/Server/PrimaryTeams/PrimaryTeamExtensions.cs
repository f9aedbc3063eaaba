using System.Linq;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
	public static class PrimaryTeamExtensions
	{
		/// <summary>
		/// Only a membership with no EnvironmentId counts; environment-scoped memberships cannot
		/// make a team primary.
		/// </summary>
		public static bool CanBePrimaryTeamForUser(this Team team, int userId)
		{
			return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
		}
	}
}
