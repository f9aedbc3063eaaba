namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// User names are the same regardless of case.
/// </summary>
public class CompareUsername : IEqualityComparer<string>
{
    public static bool AreSameUsername(string x, string y)
    {
        return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    public bool Equals(string x, string y)
    {
        return AreSameUsername(x, y);
    }

    public int GetHashCode(string obj)
    {
        return obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
    }
}
