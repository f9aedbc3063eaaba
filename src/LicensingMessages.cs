/// <summary>
/// Holds the format strings and source names used when logging license file read and write errors;
/// each starts empty and can be assigned at run time.
/// </summary>
static class LicensingMessages
{
    public static string ReadErrorFormat = string.Empty;
    public static string ReadErrorSource = string.Empty;
    public static string ReservedText = string.Empty;
    public static string ReservedLabel = string.Empty;
    public static string DefaultSourceName = string.Empty;
    public static string WriteErrorFormat = string.Empty;
    public static string WriteErrorSource = string.Empty;
}
