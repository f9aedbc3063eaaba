using System;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
	public class PrimaryTeamSavedObserver
	{
		private readonly IObservable<TeamSaved> _teamSavedObservable;
		private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
		private IDisposable _subscription;
	
		public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
		{
			_teamSavedObservable = teamSavedObservable;
			_primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
		}
	
		/// <summary>
		/// Idempotent; a second Start keeps the existing subscription.
		/// </summary>
		public void Start()
		{
			if (_subscription != null)
			{
				return;
			}

			// Handled on the task pool so the saving thread is not held. Each save asks for an
			// update one second later.
			_subscription = _teamSavedObservable.ObserveOn(Schedulers.TaskPool).Subscribe(_ =>
			{
				_primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
			});
		}

		/// <summary>
		/// Clearing the field lets Start subscribe again afterwards.
		/// </summary>
		public void Stop()
		{
			_subscription?.Dispose();
			_subscription = null;
		}
	}
}
