using System.Text.RegularExpressions;

internal static class WindowsSecurity
{
    /// <summary>
    /// Whether the text is a SID in its string form, such as S-1-5-21-1004336348-1177238915-682003330-512.
    /// </summary>
    internal static bool IsSid(string value)
    {
        // Null gives false, and case is ignored, so "s-1-5-18" also matches.
        return value != null && Regex.IsMatch(value, @"^S-1-\d+(-\d+)+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
