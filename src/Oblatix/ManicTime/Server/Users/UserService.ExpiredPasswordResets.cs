/*
 * Clears password-reset data for users whose reset was requested over a day ago by loading every
 * user, filtering them in memory, then saving each match one at a time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(RemoveAllExpiredPasswordResetsAsync)}");

            var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All,
                cancellationToken
            ).ConfigureAwait(false);

            // The query is lazy, so the clock is read per user during the loop. The comparison is
            // strict: a reset 24 hours old gives 1.0 days and stays, while one 25 hours old is
            // removed.
            var deletedUsers = users.Where(o => o.PasswordResetSecret != null
                                                && o.PasswordResetDate != null
                                                && (_timeProvider.GetUtcDateTimeNow()
                                                    - o.PasswordResetDate.Value).TotalDays > 1);

            // Saves run sequentially, so a cancellation stops the remaining saves while earlier
            // ones persist.
            foreach (var user in deletedUsers)
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken)
                    .ConfigureAwait(false);
        }
    }
}
