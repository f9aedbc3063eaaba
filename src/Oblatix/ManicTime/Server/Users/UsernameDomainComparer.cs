namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// User name and domain, each regardless of case.
/// </summary>
public class UsernameDomainComparer : IEqualityComparer<(string Username, string Domain)>
{
    /// <summary>
    /// Two null parts are equal, and a null part never equals a non-null one.
    /// </summary>
    public bool Equals((string Username, string Domain) x, (string Username, string Domain) y)
    {
        return string.Equals(x.Username, y.Username, StringComparison.OrdinalIgnoreCase)
               && string.Equals(x.Domain, y.Domain, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hashes use the same case-insensitive rule as Equals, so "Bob" and "BOB" hash alike. A null
    /// part hashes as 0.
    /// </summary>
    public int GetHashCode((string Username, string Domain) obj)
    {
        return HashCode.Combine(
            obj.Username == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Username),
            obj.Domain == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Domain));
    }
}
