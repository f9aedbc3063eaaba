/*
 * Removes a deleted user's leftover data: one method drops that user's custom work-time entries
 * from the app settings and commits only when an entry matched, the other deletes each timeline
 * whose UserId equals the user's id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		private async Task RemoveCustomWorkTimeForUserAsync( int userId, CancellationToken cancellationToken )
		{
			var settings = _globalAppSettings.GetSnapshot();
			// Multitenant OpenIdConnect setups use the scoped updater and all others use the
			// global-scope one; the updater is disposed when the method ends, whether it committed
			// or not.
			using var globalAppSettings = settings.AuthenticationType() == "OpenIdConnect" && settings.MultitenancyEnabled()
				? await _globalAppSettings.GetUpdaterAsync( CancellationToken.None )
				: await _globalAppSettings.GetUpdaterForGlobalScopeAsync( CancellationToken.None );

			var customWorkTimes = globalAppSettings.GetWorkTimeCustomWorkTime();
			// ToArray snapshots the matches before RemoveRange changes customWorkTimes, which the
			// lazy Where still reads.
			if( customWorkTimes
					.Where( delegate( CustomWorkTimeSettings customWorkTime ) { return customWorkTime.UserId == userId; } )
					.ToArray() is var customWorkTimeSettings && customWorkTimeSettings.Any() )
			{
				customWorkTimes.RemoveRange( customWorkTimeSettings );
				globalAppSettings.SetWorkTimeCustomWorkTime( customWorkTimes );
				await globalAppSettings.CommitAsync( cancellationToken ).ConfigureAwait( false );
			}
		}

		private async Task DeleteTimelinesForUserAsync( int userId, CancellationToken cancellationToken )
		{
			var timelines = await _timelineService.GetTimelinesAsync( cancellationToken ).ConfigureAwait( false );
			var timelinesThatAreNotOwnedBySomeoneElse = timelines.Where( t => t.UserId == userId );

			foreach( var timeline in timelinesThatAreNotOwnedBySomeoneElse )
			{
				// Deletions run one at a time, each awaited and tagged with the reason
				// "DeleteUser".
				await _timelineService.DeleteTimelineAsync( timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken ).ConfigureAwait( false );
			}
		}
	}
}
