using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams
{
	public class PrimaryTeamUpdaterScheduler
	{
		private readonly PrimaryTeamUpdater _primaryTeamUpdater;
		private readonly ILogger<PrimaryTeamUpdaterScheduler> _logger;
		private readonly object _syncRoot = new object();
		private readonly CancellationTokenSource _stop = new CancellationTokenSource();
		private CancellationTokenSource _waiting;
		private Task _last = Task.CompletedTask;

		public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
		{
			_primaryTeamUpdater = primaryTeamUpdater;
			_logger = logger;
		}

		/// <summary>
		/// Runs the updater once after the delay. A newer request replaces one still waiting; a
		/// running update is not cut short, the next one starts after it. Ignored once stopped.
		/// </summary>
		public void Schedule(TimeSpan delay)
		{
			lock (_syncRoot)
			{
				if (_stop.IsCancellationRequested)
				{
					return;
				}

				_waiting?.Cancel();
				_waiting = new CancellationTokenSource();
				_last = RunAsync(_last, delay, _waiting.Token);
			}
		}

		/// <summary>
		/// Cancels what waits or runs and waits for it to end.
		/// </summary>
		public async Task StopAsync()
		{
			Task last;
			lock (_syncRoot)
			{
				_stop.Cancel();
				_waiting?.Cancel();
				last = _last;
			}

			await last.ConfigureAwait(false);
		}

		private async Task RunAsync(Task previous, TimeSpan delay, CancellationToken waitToken)
		{
			try
			{
				await Task.Delay(delay, waitToken).ConfigureAwait(false);
				await previous.ConfigureAwait(false);
				waitToken.ThrowIfCancellationRequested();
				await _primaryTeamUpdater.UpdateAsync(_stop.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Updating primary teams failed");
			}
		}
	}
}
