namespace Oblatix.ManicTime.Shared.Helpers;

public static class CollectionAndStringExtensions
{
    public static bool EqualsIgnoringCase(this string value, string other)
    {
        return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes each of the items (its first occurrence) from the list.
    /// </summary>
    public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
            list.Remove(item);
    }
}
