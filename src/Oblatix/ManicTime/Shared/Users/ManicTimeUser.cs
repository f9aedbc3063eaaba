using System.Security.Cryptography;
using System.Text.Json;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server's own accounts (user name and password). Its user key is the lower-cased
/// user name. Token and CookieSecret are fresh random values unless given.
/// </summary>
public class ManicTimeUser : IUserSource
{
    public ManicTimeUser(string username, string domain, bool isValid)
    {
        Username = username;
        Domain = domain;
        IsValid = isValid;
    }

    public string UserType => ManicTimeInternalIdentityNames.AuthenticationTypeManicTime;
    public string UserKey => Username?.ToLowerInvariant();
    public string Username { get; }
    public string Domain { get; }
    public bool IsValid { get; }

    public string OriginalUsername { get; set; }
    public string ObjectSid { get; set; }
    public string DisplayName { get; set; }
    public string PreferredDomain { get; set; }

    /// <summary>
    /// A JSON object of string keys and values.
    /// </summary>
    public string AdditionalData { get; set; }

    /// <summary>
    /// The plain-text password.
    /// </summary>
    public string Password { get; init; }

    public string Token { get; init; } = NewSecret();
    public string CookieSecret { get; init; } = NewSecret();
    public string PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }

    string IUserSource.ObjectGuid => ObjectSid;

    bool IUserSource.UpdateDisplayName => false;

    IDictionary<string, string> IUserSource.AdditionalData =>
        AdditionalData == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(AdditionalData);

    private static string NewSecret()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    }
}
