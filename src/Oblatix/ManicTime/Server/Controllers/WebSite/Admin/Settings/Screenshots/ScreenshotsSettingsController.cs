/*
 * Serves the admin screen for screenshot settings: a GET reads the global settings snapshot, and a
 * POST writes through a global-scope updater. Both require the EditScreenshotSettings operation.
 * Under OpenID Connect authentication, the GET exposes only the enabled flag and the POST saves
 * nothing.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
	[Route("ui-api/screenshotsSettings")]
	[Authorize]
	public class ScreenshotsSettingsController: Controller
	{
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly GlobalAppSettings _globalAppSettings;

		public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_appSettingsSnapshot = appSettingsSnapshot;
			_globalAppSettings = globalAppSettings;
		}

		[HttpGet("")]
		public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
		{
			// The snapshot is taken before the authorization check, and its authentication type
			// decides which fields are returned.
			var settings = _globalAppSettings.GetSnapshot();
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotSettings);

			var screenshotsSettings = settings.GetScreenshotsSettings();
			return settings.AuthenticationType() != ManicTimeInternalIdentityNames.AuthenticationTypeOpenIdConnect
				? new ScreenshotsSettingsViewModel
				{
					Enabled = screenshotsSettings.Enabled,
					KeepDays = screenshotsSettings.KeepDays,
					Dir = screenshotsSettings.Dir
				}
				: new ScreenshotsSettingsViewModel
				{
					Enabled = screenshotsSettings.Enabled
				};
		}

		[HttpPost("")]
		public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotSettings);
			// This check reads the injected snapshot interface, while GET takes a fresh snapshot
			// from GlobalAppSettings. Under OpenID Connect the request returns without saving or
			// reporting anything.
			if (_appSettingsSnapshot.AuthenticationType() != ManicTimeInternalIdentityNames.AuthenticationTypeOpenIdConnect)
			{
				if (screenshotsEnabled)
				{
					// Enabling replaces the whole settings record: a default path is stored as a
					// null Dir, the save period is left null, and daysLimitValue becomes KeepDays
					// as given, null included.
					using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
					updater.SetScreenshotsSettings(new ScreenshotsSettings(Enabled: screenshotsEnabled,
						Dir: isPathDefault ? null : path,
						SavePeriodInSeconds: null,
						KeepDays: daysLimitValue,
						true));

					await updater.CommitAsync();
				}
				else
				{
					// Disabling changes only the enabled flag, so the stored Dir and KeepDays are
					// kept for a later re-enable.
					using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
					updater.SetScreenshotsEnabled(screenshotsEnabled);
					await updater.CommitAsync();
				}
			}
		}
	}
}
