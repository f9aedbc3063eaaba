namespace Oblatix.ManicTime.Shared.Security;

/// <summary>
/// Authentication type names; AuthenticationTypeManicTime is also the user type of the server's own accounts.
/// </summary>
public static class ManicTimeInternalIdentityNames
{
    public const string AuthenticationTypeManicTime = "ManicTime";

    public const string AuthenticationTypeOpenIdConnect = "OpenIdConnect";
}
