using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Creates the administrator named by the start arguments (--admin, --admin-password) when the user
/// store has no ManicTimeUser account of that name, and puts it in the administrators role.
/// </summary>
public class AdministratorStartupService : IStartupService
{
    private readonly ServerStartupArguments _startupArguments;
    private readonly IUserDatabase _userDatabase;
    private readonly UserService _userService;
    private readonly ServerRoleDatabase _serverRoleDatabase;

    public AdministratorStartupService(ServerStartupArguments startupArguments, IUserDatabase userDatabase, UserService userService, ServerRoleDatabase serverRoleDatabase)
    {
        _startupArguments = startupArguments;
        _userDatabase = userDatabase;
        _userService = userService;
        _serverRoleDatabase = serverRoleDatabase;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var username = _startupArguments.AdminUsername;
        var password = _startupArguments.AdminPassword;
        // Both arguments are needed. Either one missing, or a live account of that name, skips all
        // three steps below, role membership included. The name is matched ignoring case by
        // default, and deleted accounts do not count.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)
            || await _userDatabase.GetManicTimeUserAsync(username, cancellationToken: cancellationToken) != null)
        {
            // Always reports started, so a skipped creation never blocks startup.
            return StartupServiceStartResult.ServiceStarted;
        }

        // The account is created first so its id exists for the role membership; the password is
        // then set by username.
        var user = await _userService.CreateUserAsync(new ManicTimeUser(username, null, true), cancellationToken);
        await _userService.ResetPasswordHardAsync(new ManicTimeUser(username, null, true) { Password = password }, cancellationToken);
        // A no-op when the id is already a member.
        await _serverRoleDatabase.AddUserAsync(ServerRoleDatabase.AdministratorsRoleName, user.UserId, cancellationToken);
        return StartupServiceStartResult.ServiceStarted;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
