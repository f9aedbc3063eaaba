/*
 * Builds a map from each given user's id to the operations the server allows on that user. The
 * authentication type and license check are read once, then passed with the caller's id into one
 * builder shared by every user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        string authType;
        bool aboveLicenseLimit;

        authType = _globalAppSettings.GetSnapshot().AuthenticationType();
        aboveLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authType, currentUserId, aboveLicenseLimit));

        // Duplicate user ids make ToDictionary throw, and an empty sequence yields an empty map.
        return users.ToDictionary(
            x => x.UserId,
            usersOperationBuilder.GetAllowedOperationsForUser
        );
    }
}
