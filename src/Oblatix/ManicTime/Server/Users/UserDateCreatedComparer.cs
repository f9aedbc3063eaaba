using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Oldest first; users created at the same time by id.
/// </summary>
public class UserDateCreatedComparer : IComparer<ServerUser>
{
    public int Compare(ServerUser x, ServerUser y)
    {
        var result = x.DateCreated.CompareTo(y.DateCreated);
        return result != 0 ? result : x.Id.CompareTo(y.Id);
    }
}
