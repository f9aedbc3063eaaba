/*
 * Refreshes a stored user's display name, username and email from Windows directory data when the
 * authentication type is "Windows", and saves the user only when something differs.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.UpdateNameFromActiveDirectory");

        // Any other authentication type, or an unresolved SID, ends the method without changes.
        var winUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
            ? _windowsUserFinder.FindBySecurityId(user.UserKey)
            : null;

        if (winUser == null) return;

        // A lookup exceeding 30 seconds throws UnhandledException from WindowsUser rather than
        // returning.
        var details = await winUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);

        // IMPORTANT: If username was changed, it has higher priority over older data in DB, 
        // because we don't want to create new user in DB
        if (details?.Name != null && user.DisplayName != details.Name
            || user.Username != winUser.Username
            || details?.Email != null && user.Email != details.Email)
        {
            // The username always comes from Windows; name and email keep their stored values when
            // the lookup gave none.
            await _userDatabase.SaveAsync(user.Update(
                    winUser.Username,
                    details?.Name ?? user.DisplayName,
                    user.UserKey,
                    details?.Email ?? user.Email),
                cancellationToken).ConfigureAwait(false);
        }
    }
}
