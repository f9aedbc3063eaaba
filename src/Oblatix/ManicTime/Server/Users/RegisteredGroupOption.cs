namespace Oblatix.ManicTime.Server.Users;

public enum RegisteredGroupOption
{
    /// <summary>
    /// The user is found through one of its groups.
    /// </summary>
    InRegisteredGroup,

    /// <summary>
    /// The user is in no group; the principal is the user.
    /// </summary>
    NoRegisteredGroup
}
