namespace Oblatix.ManicTime.Server.Users;

[Flags]
public enum ColumnsUsedBySearch
{
    /// <summary>
    /// With None no column is compared, so a search matches no user.
    /// </summary>
    None = 0,
    Username = 1,
    OriginalUsername = 2
}
