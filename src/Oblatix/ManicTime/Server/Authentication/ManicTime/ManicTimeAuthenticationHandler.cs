using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// HTTP Basic sign-in against the server's own accounts (ManicTimeUser) in the user store. A signed-in request carries
/// its <see cref="ServerUser"/> and <see cref="AuthorizationToken"/> in HttpContext.Items.
/// </summary>
public class ManicTimeAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly IUserDatabase _userDatabase;
    private readonly PasswordHasher _passwordHasher;
    private readonly ServerRoleDatabase _serverRoleDatabase;

    public ManicTimeAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IUserDatabase userDatabase,
        PasswordHasher passwordHasher,
        ServerRoleDatabase serverRoleDatabase)
        : base(options, logger, encoder)
    {
        _userDatabase = userDatabase;
        _passwordHasher = passwordHasher;
        _serverRoleDatabase = serverRoleDatabase;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing or non-Basic header gives NoResult rather than Fail. The request is then left
        // to other schemes or to the challenge.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header)
            || !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase)
            || header.Parameter == null)
        {
            return AuthenticateResult.NoResult();
        }

        string credentials;
        try
        {
            // Invalid Base64 is refused as malformed. UTF-8 matches the charset announced in the
            // challenge.
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Malformed credentials.");
        }

        // Splits at the first colon, so a password may contain colons but a username cannot.
        var separator = credentials.IndexOf(':');
        if (separator < 0)
            return AuthenticateResult.Fail("Malformed credentials.");

        var username = credentials[..separator];
        var user = await _userDatabase.GetManicTimeUserAsync(username, cancellationToken: Context.RequestAborted);
        // An unknown user, a locked user and a wrong password all get the same message, so the
        // reply does not reveal which one it was.
        if (user == null || user.IsLocked || !_passwordHasher.VerifyHashedPassword(user.Password, credentials[(separator + 1)..]))
            return AuthenticateResult.Fail("Invalid username or password.");

        var operations = await _serverRoleDatabase.GetOperationsAsync(user.UserId, Context.RequestAborted);
        // Both items are set before success is returned, so handlers later in the request can read
        // them.
        Context.Items[typeof(ServerUser)] = user;
        Context.Items[typeof(AuthorizationToken)] = new AuthorizationToken(operations);

        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, username)],
            Scheme.Name);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        // This header makes clients prompt for Basic credentials in UTF-8.
        Response.Headers.WWWAuthenticate = "Basic realm=\"server\", charset=\"UTF-8\"";
        return Task.CompletedTask;
    }
}
