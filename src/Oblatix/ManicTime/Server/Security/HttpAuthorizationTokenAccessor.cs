using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The token that sign-in put in the current request; a token granting nothing when nobody signed in.
/// </summary>
public class HttpAuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    private static readonly AuthorizationToken Anonymous = new([]);

    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpAuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public AuthorizationToken Token =>
        _httpContextAccessor.HttpContext?.Items[typeof(AuthorizationToken)] as AuthorizationToken ?? Anonymous;
}
