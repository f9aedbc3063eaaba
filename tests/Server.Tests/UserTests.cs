using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

/// <summary>
/// All tests in this class share one server, so every user name gets a random suffix to keep the
/// tests apart.
/// </summary>
public class UserTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Each collection gets one record per user; the delete test expects only the deleted user's
    /// record to go.
    /// </summary>
    private static readonly string[] UserDataCollections =
        ["leaves", "leaveTypes", "annualLeaves", "notifications", "tagCombinationLists", "categoryAssignments"];

    private readonly TestServer _server;

    public UserTests(ServerFixture fixture)
    {
        _server = fixture.Server;
    }

    private T Get<T>() => _server.Services.GetRequiredService<T>();

    private UserService Users => Get<UserService>();

    /// <summary>
    /// Appends six hex characters of a new GUID, e.g. "ann" becomes "ann" plus something like
    /// "3f9a1c".
    /// </summary>
    private static string NewName(string name) => name + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// The password uses the unsuffixed name, e.g. "password-carl"; the HTTP client in the lock
    /// test depends on this.
    /// </summary>
    private Task<ServerUser> UserAsync(string name) => _server.CreateUserAsync(NewName(name), "password-" + name);

    [Fact]
    public async Task CreateUser_GivesEachUserItsOwnId_AndRefusesATakenName()
    {
        var first = await Users.CreateUserAsync(new ManicTimeUser(NewName("ann"), null, true), default);
        var second = await Users.CreateUserAsync(new ManicTimeUser(NewName("bob"), null, true), default);

        Assert.NotEqual(first.UserId, second.UserId);
        Assert.Equal(ManicTimeInternalIdentityNames.AuthenticationTypeManicTime, first.UserType);
        // The user key is the lower-cased username.
        Assert.Equal(first.Username.ToLowerInvariant(), first.UserKey);

        // The upper-cased form of a stored name is refused, so names compare without regard to
        // case.
        var taken = first.Username.ToUpperInvariant();
        var error = await Assert.ThrowsAsync<LocalDataException>(() => Users.CreateUserAsync(new ManicTimeUser(taken, null, true), default));
        // The message is checked word for word, so changing its text breaks this test.
        Assert.Equal($"Cannot create user {taken} because this user already exists. Please contact your system administrator.", error.Message);
    }

    [Fact]
    public async Task GetOrCreateUsers_CreatesTheNewOnes_AndFindsTheStoredOne()
    {
        var dave = await UserAsync("dave");
        string[] names = [NewName("erin"), NewName("frank"), dave.Username];

        var users = await Users.GetOrCreateUsersAsync(names.Select(a => new ManicTimeUser(a, null, true)), default);

        // Both sides are sorted because the order of the returned users is not part of the
        // contract.
        Assert.Equal(names.Order(), users.Select(a => a.Username).Order());
        Assert.Equal(dave.UserId, users.Single(a => a.Username == dave.Username).UserId);
        Assert.Equal(3, users.Select(a => a.UserId).Distinct().Count());

        // An existing name sent with AdditionalData keeps its id but has the stored data updated.
        var withData = new ManicTimeUser(dave.Username, null, true) { AdditionalData = "{\"team\":\"red\"}" };
        Assert.Equal(dave.UserId, (await Users.GetOrCreateUsersAsync([withData], default)).Single().UserId);
        Assert.Contains("red", (await Get<IUserDatabase>().GetAsync(dave.UserId, default)).AdditionalData);

        // An unknown OriginalUsername still resolves to the user found by Username.
        var renamed = new ManicTimeUser(dave.Username, null, true) { OriginalUsername = NewName("dave-old") };
        Assert.Equal(dave.UserId, (await Users.GetOrCreateUsersAsync([renamed], default)).Single().UserId);
    }

    [Fact]
    public async Task LockedUserIsRefusedUntilUnlocked_AndARepeatOrAnUnknownUserIsRefused()
    {
        var user = await UserAsync("carl");
        var source = new ManicTimeUser(user.Username, null, true);
        var client = _server.Client(user.Username, "password-carl");

        await Users.LockUserAsync(source, default);
        // A locked user is refused by basic authentication with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("ui-api/license")).StatusCode);
        // Locking an already locked user throws instead of doing nothing.
        var again = await Assert.ThrowsAsync<LocalDataException>(() => Users.LockUserAsync(source, default));
        Assert.Equal($"Failed to lock user {user.Username}", again.Message);

        await Users.UnlockUserAsync(source, default);
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await client.GetAsync("ui-api/license")).StatusCode);

        var missing = NewName("nobody");
        var error = await Assert.ThrowsAsync<LocalDataException>(() => Users.UnlockUserAsync(new ManicTimeUser(missing, null, true), default));
        // The message is checked verbatim, wording included.
        Assert.Equal($"Cannot unlock user {missing}, this user does not exists.", error.Message);
    }

    [Fact]
    public async Task SetPrimaryTeam_StoresTheTeam_AndRefusesAnUnknownUser()
    {
        var user = await UserAsync("dora");
        var team = await Get<TeamDatabase>().SaveAsync(new Team(), default);

        await Users.SetPrimaryTeamAsync(user.UserId, team.Id, default);
        Assert.Equal(team.Id, (await Get<IUserDatabase>().GetAsync(user.UserId, default)).PrimaryTeamId);

        await Users.SetPrimaryTeamAsync(user.UserId, null, default);
        Assert.Null((await Get<IUserDatabase>().GetAsync(user.UserId, default)).PrimaryTeamId);

        // A negative user id throws before any lookup.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Users.SetPrimaryTeamAsync(-1, team.Id, default));
    }

    [Fact]
    public async Task ForgetThenReset_SetsThePassword_OnlyWithTheRightSecret()
    {
        var user = await UserAsync("emil");
        // Without a secret the returned user carries no password.
        Assert.Null((await Users.ForgetPasswordAsync(new ManicTimeUser(user.Username, null, true), default)).Password);
        var request = new ManicTimeUser(user.Username, null, true) { PasswordResetSecret = "the-secret", PasswordResetDate = DateTime.UtcNow };
        Assert.NotNull((await Users.ForgetPasswordAsync(request, default)).PasswordResetSecret);
        // A reset request for an unknown name returns null instead of throwing.
        Assert.Null(await Users.ForgetPasswordAsync(new ManicTimeUser(NewName("nobody"), null, true) { PasswordResetSecret = "s", PasswordResetDate = DateTime.UtcNow }, default));

        var wrong = new ManicTimeUser(user.Username, null, true) { Password = "new-password", PasswordResetSecret = "other" };
        // A wrong secret returns null and leaves the stored password unset.
        Assert.Null(await Users.ResetPasswordAsync(wrong, default));
        Assert.Null((await Get<IUserDatabase>().GetAsync(user.UserId, default)).Password);

        var right = new ManicTimeUser(user.Username, null, true) { Password = "new-password", PasswordResetSecret = "the-secret" };
        // A successful reset clears the secret, and the new password then works over HTTP.
        Assert.Null((await Users.ResetPasswordAsync(right, default)).PasswordResetSecret);
        var response = await _server.Client(user.Username, "new-password").GetAsync("ui-api/license");
        Assert.NotEqual(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task ResetPasswordHard_SetsThePassword_WithoutASecret()
    {
        var user = await UserAsync("finn");

        var reset = await Users.ResetPasswordHardAsync(new ManicTimeUser(user.Username, null, true) { Password = "hard-password" }, default);

        var stored = await Get<IUserDatabase>().GetManicTimeUserAsync(user.Username);
        Assert.True(Get<PasswordHasher>().VerifyHashedPassword(stored.Password, "hard-password"));
        // The returned password is the stored hash, not the plain text.
        Assert.Equal(reset.Password, stored.Password);
        // An unknown user gives null, and a request with no password throws ArgumentException.
        Assert.Null(await Users.ResetPasswordHardAsync(new ManicTimeUser(NewName("nobody"), null, true) { Password = "x" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ResetPasswordHardAsync(new ManicTimeUser(user.Username, null, true), default));
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResets_RemovesOnlyResetsOlderThanADay()
    {
        var expired = await UserAsync("gus");
        var fresh = await UserAsync("hana");
        // Two days and one hour sit on either side of the one-day cutoff.
        await ForgetPasswordAsync(expired, DateTime.UtcNow.AddDays(-2));
        await ForgetPasswordAsync(fresh, DateTime.UtcNow.AddHours(-1));

        await Users.RemoveAllExpiredPasswordResetsAsync(default);

        var database = Get<IUserDatabase>();
        Assert.Null((await database.GetAsync(expired.UserId, default)).PasswordResetSecret);
        Assert.NotNull((await database.GetAsync(fresh.UserId, default)).PasswordResetSecret);
    }

    [Fact]
    public async Task Delete_RemovesTheUser_AndItsRecordsInTheOtherStores()
    {
        var user = await UserAsync("ivan");
        var other = await UserAsync("jill");
        var documents = Get<DocumentDatabase>();
        foreach (var collection in UserDataCollections)
        {
            await documents.SaveAsync(collection, "user-" + user.UserId, new UserRecord { UserId = user.UserId }, default);
            await documents.SaveAsync(collection, "user-" + other.UserId, new UserRecord { UserId = other.UserId }, default);
        }
        var timelines = Get<ITimelineService>();
        foreach (var owner in new[] { user, other })
            await timelines.SaveTimelineAsync(new Timeline { TimelineKey = "timeline-" + owner.UserId, OwnerId = owner.UserId, UserId = owner.UserId }, default);
        // Screenshot folders are named by user id under the configured path; only the deleted
        // user's folder may go.
        var screenshots = Path.Combine(_server.DataDir, "shots");
        using (var updater = await Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
        {
            updater.SetWorkTimeCustomWorkTime([new() { UserId = user.UserId }, new() { UserId = other.UserId }]);
            updater.SetScreenshotsSettings(new ScreenshotsSettings(true, screenshots, null, null, true));
            await updater.CommitAsync();
        }
        Directory.CreateDirectory(Path.Combine(screenshots, user.UserId.ToString()));
        Directory.CreateDirectory(Path.Combine(screenshots, other.UserId.ToString()));

        await Users.DeleteAsync(user.UserId, default);
        // The checks on the other stores below run after this second call, not after Delete alone.
        await Users.RemoveAllDeletedUserReferencesAsync(default);

        Assert.Null(await Get<IUserDatabase>().GetAsync(user.UserId, default));
        Assert.Null(await Get<IUserDatabase>().GetManicTimeUserAsync(user.Username));
        foreach (var collection in UserDataCollections)
        {
            var userIds = (await documents.GetAllAsync<UserRecord>(collection, default)).Select(a => a.UserId).ToArray();
            Assert.DoesNotContain(user.UserId, userIds);
            Assert.Contains(other.UserId, userIds);
        }
        Assert.Null(await timelines.GetTimelineAsync("timeline-" + user.UserId, default));
        Assert.NotNull(await timelines.GetTimelineAsync("timeline-" + other.UserId, default));
        Assert.False(Directory.Exists(Path.Combine(screenshots, user.UserId.ToString())));
        Assert.True(Directory.Exists(Path.Combine(screenshots, other.UserId.ToString())));
        using (var updater = await Get<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync())
            Assert.Equal([other.UserId], updater.GetWorkTimeCustomWorkTime().Select(a => a.UserId));
    }

    [Fact]
    public async Task AllowedOperations_NobodyDeletesOrLocksThemselves_AndTheFreeLicenceUnlocksNobody()
    {
        var current = await UserAsync("kim");
        var other = await UserAsync("lars");
        var locked = await Users.LockUserAsync(new ManicTimeUser((await UserAsync("lena")).Username, null, true), default);
        (await _server.Client().PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();

        // The trial licence is set first; even then a locked user is not offered Unlock.
        var own = await Users.GetAllowedOperationsAsync(current, current.UserId);
        var others = await Users.GetAllowedOperationsAsync(other, current.UserId);
        Assert.DoesNotContain(ServerUserOperation.Unlock, await Users.GetAllowedOperationsAsync(locked, current.UserId));

        Assert.DoesNotContain(ServerUserOperation.Delete, own);
        Assert.DoesNotContain(ServerUserOperation.Lock, own);
        Assert.Contains(ServerUserOperation.Delete, others);
        Assert.Contains(ServerUserOperation.Lock, others);
        Assert.DoesNotContain(ServerUserOperation.Unlock, others);
        Assert.Contains(ServerUserOperation.ResetPassword, own);
        Assert.Contains(ServerUserOperation.ResetPassword, others);
    }

    [Fact]
    public async Task VisibleUsers_AllWithViewAllUsers_OnlyThemselvesWithout()
    {
        var current = await UserAsync("mia");
        await UserAsync("nils");
        var allUsers = await Get<IUserDatabase>().GetAllUsersAsync(default);

        // SignIn replaces the context on the shared accessor, so it stays set for later tests in
        // this class.
        SignIn(current, Operation.ViewAllUsers);
        var withPermission = await Get<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync();
        Assert.Equal(allUsers.Select(a => a.UserId).Order(), withPermission.Select(a => a.UserId).Order());

        SignIn(current);
        var withoutPermission = await Get<VisibleUsersChecker>().GetAllUsersVisibleToCurrentUserAsync();
        Assert.Equal([current.UserId], withoutPermission.Select(a => a.UserId));
    }

    // Sets the request that the accessors read, as sign-in would.
    private void SignIn(ServerUser user, params Operation[] operations)
    {
        // The accessors read the user and token from Items keyed by type, so these keys must match
        // their lookups.
        var context = new DefaultHttpContext();
        context.Items[typeof(ServerUser)] = user;
        context.Items[typeof(AuthorizationToken)] = new AuthorizationToken(operations);
        Get<IHttpContextAccessor>().HttpContext = context;
    }

    private Task<ServerUser> ForgetPasswordAsync(ServerUser user, DateTime date) =>
        Users.ForgetPasswordAsync(new ManicTimeUser(user.Username, null, true) { PasswordResetSecret = "secret", PasswordResetDate = date }, default);

    private class UserRecord
    {
        public int UserId { get; set; }
    }
}
