using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in with the server's own accounts (HTTP Basic) as the default scheme, and the permissions
/// that go with it.
/// </summary>
public class ManicTimeAuthenticationModule
{
    public static void Configure(IServiceCollection services)
    {
        const string scheme = ManicTimeInternalIdentityNames.AuthenticationTypeManicTime;
        services.AddAuthentication(scheme)
            .AddScheme<AuthenticationSchemeOptions, ManicTimeAuthenticationHandler>(scheme, null);

        // The default policy names the scheme, so the policy evaluator in UiRequestAuthenticationMiddleware
        // and [Authorize] sign the caller in.
        services.AddAuthorization(options =>
            options.DefaultPolicy = new AuthorizationPolicyBuilder(scheme).RequireAuthenticatedUser().Build());

        services.Configure<MvcOptions>(options => options.Filters.Add<NotAuthorizedExceptionFilter>());
    }
}
