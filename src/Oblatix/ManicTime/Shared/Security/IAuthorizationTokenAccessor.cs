namespace Oblatix.ManicTime.Shared.Security;

/// <summary>
/// Gives the token of the user signed in to the current request.
/// </summary>
public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}
