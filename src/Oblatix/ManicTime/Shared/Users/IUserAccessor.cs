namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Gives the user signed in to the current request (null when nobody is).
/// </summary>
public interface IUserAccessor
{
    ServerUser User { get; }
}
