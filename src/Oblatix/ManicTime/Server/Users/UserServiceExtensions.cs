/*
 * Single-user convenience over the batch GetAllowedOperationsAsync of IUserService.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService,
        ServerUser user,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        var operationsResult = await userService
            .GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken)
            .ConfigureAwait(false);

        // Single throws unless the batch returned exactly one entry.
        return operationsResult.Single().Value;
    }
}
