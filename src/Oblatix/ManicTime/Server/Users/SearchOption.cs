namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// The values one column of a user search may have; a null value matches nothing.
/// </summary>
public class SearchOption
{
    public SearchOption(params string[] values)
    {
        Values = values ?? [];
    }

    public SearchOption(string value)
        : this(new[] { value })
    {
    }

    public string[] Values { get; }

    public bool Matches(string value, bool caseSensitive)
    {
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return value != null && Values.Any(a => a != null && string.Equals(a, value, comparison));
    }
}
