using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Salted PBKDF2 password hashes, made and checked by ASP.NET Core Identity's hasher.
/// </summary>
public class PasswordHasher
{
    private readonly PasswordHasher<object> _hasher = new();

    public string HashPassword(string password)
    {
        return _hasher.HashPassword(null, password);
    }

    /// <summary>
    /// False when no password is stored.
    /// </summary>
    public bool VerifyHashedPassword(string hashedPassword, string password)
    {
        return !string.IsNullOrEmpty(hashedPassword)
            && _hasher.VerifyHashedPassword(null, hashedPassword, password) != PasswordVerificationResult.Failed;
    }
}
