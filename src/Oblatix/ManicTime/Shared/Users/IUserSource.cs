namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Someone who signs in, as the sign-in source knows them; the user store makes or finds the
/// ServerUser for them.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }
    string OriginalUsername { get; set; }
    string DisplayName { get; set; }
    string Domain { get; }
    string PreferredDomain { get; set; }
    string ObjectGuid { get; }
    bool UpdateDisplayName { get; }
    IDictionary<string, string> AdditionalData { get; }
    string Password { get; }
    bool IsValid { get; }
}
