namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Which columns a user search matches, and whether it tells upper from lower case.
/// </summary>
public record ListUsersOptions(ColumnsUsedBySearch Columns = default, bool CaseSensitive = false);
