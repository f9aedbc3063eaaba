/// <summary>
/// Stand-in for the hidden string table: it holds no entries, so every look-up gives the empty string.
/// </summary>
internal static class StringTable
{
    public static string xsp(int index)
    {
        return string.Empty;
    }
}
