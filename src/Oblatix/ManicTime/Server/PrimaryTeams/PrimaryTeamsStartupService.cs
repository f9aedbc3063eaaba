using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
	public class PrimaryTeamsStartupService : IStartupService
	{
		private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
		private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;
	
		public PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler, PrimaryTeamSavedObserver primaryTeamSavedObserver)
		{
			_primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
			_primaryTeamSavedObserver = primaryTeamSavedObserver;
		}
	
		/// <summary>
		/// Runs a first update ten seconds after startup, then keeps teams refreshed on every save.
		/// </summary>
		public Task<StartupServiceStartResult> StartAsync(System.Threading.CancellationToken cancellationToken)
		{
			_primaryTeamUpdaterScheduler.Schedule(System.TimeSpan.FromSeconds(10));
			_primaryTeamSavedObserver.Start();
			return Task.FromResult(StartupServiceStartResult.ServiceStarted);
		}

		/// <summary>
		/// Stops listening before stopping the scheduler so no new updates are scheduled during
		/// shutdown.
		/// </summary>
		public async Task StopAsync(System.Threading.CancellationToken cancellationToken)
		{
			_primaryTeamSavedObserver.Stop();
			await _primaryTeamUpdaterScheduler.StopAsync();
		}
	}
}
