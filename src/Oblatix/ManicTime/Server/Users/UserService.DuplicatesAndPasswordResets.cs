/*
 * Renames Windows-type accounts whose usernames collide without regard to case, and resets a
 * user's password either after checking a reset secret or without one. Both reset methods follow
 * the same path: they check the inputs, load the single user with the given type and key, hash the
 * new password, encrypt the token and cookie secret with TripleDesCipher, and save the updated
 * user. Each returns the saved user, or null when it changes nothing.
 */
using System;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		private async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{ 
			using (Profiler.Task("UserService.RenameDuplicateUsernames"))
			{

				var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false));
				// Users are grouped by username ignoring case, and only groups with more than one
				// member are kept, so "Ann" and "ann" form one group.
				var duplicateUsernameGroups = users.Where(a => a.UserType == "Windows").GroupBy(a => (a.Username), StringComparer.OrdinalIgnoreCase).ToDictionary(a => a.Key, a => a.ToArray()).Where(a => a.Value.Length > 1);
				foreach (var (username, sameNameUsers) in duplicateUsernameGroups)
				{
					// The account lookup runs only under Windows authentication; otherwise the
					// first user in the group is kept.
					var windowsUser = (_globalAppSettings.GetSnapshot().AuthenticationType() == "Windows") ? _windowsUserFinder.Find (username) : null;
					// The kept user is the one whose WindowsUserKey matches the found account.
					// SingleOrDefault throws if more than one matches, and the first user is used
					// if none does.
					var activeUser = (windowsUser != null) ? (sameNameUsers.SingleOrDefault (a => (a.WindowsUserKey (_globalAppSettings) == windowsUser.WindowsUserKey(_globalAppSettings))) ?? sameNameUsers[0]) : sameNameUsers[0];
					var index = 0;
					foreach (var user in sameNameUsers.Where (a =>((a.UserId != activeUser.UserId)))) {
						// The first user renamed gets no number, so in a group of three the other
						// two become "ann_old" and "ann_old1".
						string newName=user.Username + "_old" + ((index == 0) ? "" : index.ToString());
						await _userDatabase.SaveAsync (user.Update (newName, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait (false);
						ApplicationLog.WriteInfo ($"User with id {user.UserId} renamed from {user.Username} to {newName}.");
						index++;
					}
				}
			}
		}

		public async Task<ServerUser> ResetPasswordAsync (ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.ResetPasswordAsync"))
			{

				// Null or empty values in any of these four fields throw before the database is
				// touched.
				if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty (manicTimeUser.Token) || string.IsNullOrEmpty (manicTimeUser.CookieSecret)) {
					throw new ArgumentException ("ResetPassword arguments are missing.");
				}
				// SingleOrDefault gives null when no user matches and throws when several do.
				var user = (await _userDatabase.GetAsync (UserDatabaseQuery.All.WithUserTypeAndKey (manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault ();
				// The stored secret is decrypted before comparison; a null stored secret, a
				// missing user or a mismatch all lead to the null return.
				if (user is { PasswordResetSecret: not null } && ResetSecretMatches(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret)) {
					var passwordHash = _passwordHasher.HashPassword (manicTimeUser.Password);
					var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
					var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
					var updated = user.ResetPassword (passwordHash, token, cookieSecret);
					return await _userDatabase.SaveAsync (updated, cancellationToken).ConfigureAwait (false);
				}
				return null;

			}
		}

		private static bool ResetSecretMatches(string expected, string provided)
		{
			// When either value is null, they match only if both are null.
			if (expected == null || provided == null)
			{
				return expected == provided;
			}
			// FixedTimeEquals returns false at once for byte arrays of different lengths; for
			// equal lengths its run time does not depend on where they differ.
			return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(provided));
		}

		/// <summary>
		/// Does the same as ResetPasswordAsync but needs no reset secret and does no secret check.
		/// </summary>
		public async Task<ServerUser> ResetPasswordHardAsync (ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.ResetPasswordHardAsync"))
			{

				if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty (manicTimeUser.Token) || string.IsNullOrEmpty (manicTimeUser.CookieSecret)) {
					throw new ArgumentException ("ResetPasswordHard arguments are missing.");
				}
				var user = (await _userDatabase.GetAsync (UserDatabaseQuery.All.WithUserTypeAndKey (manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault ();
				// A missing user gives null instead of an exception.
				if (user == null) {
					return null;
				}
				var passwordHash = _passwordHasher.HashPassword (manicTimeUser.Password);
				var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
				var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
				var updated = user.ResetPasswordHard (passwordHash, token, cookieSecret);
				return await _userDatabase.SaveAsync (updated, cancellationToken).ConfigureAwait (false);
			}
		}
	}
}
