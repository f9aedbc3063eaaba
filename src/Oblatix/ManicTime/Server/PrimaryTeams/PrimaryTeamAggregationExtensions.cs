using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
	public static class PrimaryTeamAggregationExtensions
	{
		/// <summary>
		/// Items whose user is null, has no primary team id, or whose id is absent from teamById
		/// are dropped.
		/// </summary>
		public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
		{
			return source.GroupByPrimaryTeam(a =>
			{
				var user = getUser(a);
				return user is { PrimaryTeamId: not null } ? teamById.GetValueOrDefault(user.PrimaryTeamId.Value) : null;
			});
		}
		
		/// <summary>
		/// Items with a null team are left out rather than grouped under null. Grouping uses Team's
		/// equality.
		/// </summary>
		public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team> getPrimaryTeam)
		{
			return source
				.Select(a => new { Item = a, Team = getPrimaryTeam(a) })
				.Where(a => a.Team != null)
				.GroupBy(a => a.Team, a => a.Item);
		}
	}
}
