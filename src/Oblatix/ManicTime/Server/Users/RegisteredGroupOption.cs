namespace Oblatix.ManicTime.Server.Users;

public enum RegisteredGroupOption
{
    /// <summary>
    /// The principal is a group of the user.
    /// </summary>
    InRegisteredGroup,

    /// <summary>
    /// The user is in no group; the principal is the user.
    /// </summary>
    NoRegisteredGroup
}
