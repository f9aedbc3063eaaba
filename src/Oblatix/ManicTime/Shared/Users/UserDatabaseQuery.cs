namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Users marked as deleted are never returned.
/// </summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// Shared by every caller. Its properties are init-only, and `with` makes a new record, so it
    /// cannot be changed through this reference.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new() { IncludeArchived = true };

    public bool IncludeArchived { get; init; }
    public string UserType { get; init; }
    public string UserKey { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey)
    {
        return this with { UserType = userType, UserKey = userKey };
    }
}
