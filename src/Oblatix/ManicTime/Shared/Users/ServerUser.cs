using System.Text.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user record of the user store. Its properties are set in place and saved with
/// <see cref="IUserDatabase.UpdateAsync"/>; the methods returning a ServerUser give a changed copy
/// and leave this one as it is.
/// </summary>
public class ServerUser
{
    public int Id { get; set; }

    [JsonIgnore]
    public int UserId => Id;

    public string UserType { get; set; }
    public string UserKey { get; set; }
    public string Username { get; set; }
    public string OriginalUsername { get; set; }
    public string DisplayName { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Domain { get; set; }
    public string ObjectSid { get; set; }
    public bool IsValid { get; set; }

    /// <summary>
    /// A JSON object of string keys and values.
    /// </summary>
    public string AdditionalData { get; set; }

    public int? PrimaryTeamId { get; set; }
    public DateTime DateCreated { get; set; }
    public bool Deleted { get; set; }
    public bool IsLocked { get; set; }
    public string LockSecret { get; set; }

    /// <summary>
    /// The password hash; null when the user has no password.
    /// </summary>
    public string Password { get; set; }

    public string Token { get; set; }
    public string CookieSecret { get; set; }
    public string PasswordResetSecret { get; set; }
    public DateTime? PasswordResetDate { get; set; }

    /// <summary>
    /// A null e-mail keeps the current one.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string email = null)
    {
        var user = Copy();
        user.Username = username;
        user.DisplayName = displayName;
        user.UserKey = userKey;
        user.Email = email ?? Email;
        return user;
    }

    /// <summary>
    /// Sets the new password and ends the pending reset.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string encryptedToken, string encryptedCookieSecret)
    {
        var user = RemoveResetPassword();
        user.Password = passwordHash;
        user.Token = encryptedToken;
        user.CookieSecret = encryptedCookieSecret;
        return user;
    }

    /// <summary>
    /// Same as <see cref="ResetPassword"/>; the caller has not checked a reset secret.
    /// </summary>
    public ServerUser ResetPasswordHard(string passwordHash, string encryptedToken, string encryptedCookieSecret)
    {
        return ResetPassword(passwordHash, encryptedToken, encryptedCookieSecret);
    }

    /// <summary>
    /// Starts a password reset with the encrypted secret and the date it was asked for.
    /// </summary>
    public ServerUser ForgetPassword(string encryptedSecret, DateTime resetDate)
    {
        var user = Copy();
        user.PasswordResetSecret = encryptedSecret;
        user.PasswordResetDate = resetDate;
        return user;
    }

    public ServerUser RemoveResetPassword()
    {
        var user = Copy();
        user.PasswordResetSecret = null;
        user.PasswordResetDate = null;
        return user;
    }

    private ServerUser Copy()
    {
        return (ServerUser)MemberwiseClone();
    }
}
