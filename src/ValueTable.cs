/// <summary>
/// Stand-in for the hidden value table: it holds no entries, so every look-up gives 0.
/// </summary>
internal static class ValueTable
{
    public static int GetValue(int index)
    {
        return 0;
    }

    public static int xsv(int index)
    {
        return 0;
    }
}
