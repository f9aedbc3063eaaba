using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public record GetOrCreateUserResult(ServerUser User, bool IsCreated)
{
    /// <summary>
    /// IsCreated defaults to false for users that were found rather than made.
    /// </summary>
    public static GetOrCreateUserResult Create(ServerUser user, bool IsCreated = false)
    {
        return new GetOrCreateUserResult(user, IsCreated);
    }
}
