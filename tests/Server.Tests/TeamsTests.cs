using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class TeamsTests : IClassFixture<ServerFixture>
{
    private readonly TestServer _server;

    public TeamsTests(ServerFixture fixture)
    {
        _server = fixture.Server;
    }

    private T Get<T>() => _server.Services.GetRequiredService<T>();

    private async Task<ServerUser> UserAsync(string name, bool administrator = false)
    {
        // Six hex characters of a Guid keep user names apart on the shared server.
        var user = await _server.CreateUserAsync(name + Guid.NewGuid().ToString("N")[..6], "password-" + name);
        if (administrator)
            await Get<ServerRoleDatabase>().AddUserAsync(ServerRoleDatabase.AdministratorsRoleName, user.UserId, default);
        return user;
    }

    // The service as a request of this user sees it: the token is made from the user's roles as
    // sign-in makes it. Not async, so the request context stays set for the caller.
    private MyTimelinesControllerService ServiceFor(Operation[] operations)
    {
        var context = new DefaultHttpContext();
        // Only the operations are set; this context has no user or claims.
        context.Items[typeof(AuthorizationToken)] = new AuthorizationToken(operations);
        Get<IHttpContextAccessor>().HttpContext = context;
        // The service is resolved after the context is set.
        return Get<MyTimelinesControllerService>();
    }

    private Task<Operation[]> OperationsAsync(ServerUser user) =>
        Get<ServerRoleDatabase>().GetOperationsAsync(user.UserId, default);

    private async Task<int?> PrimaryTeamIdAsync(int userId) =>
        (await Get<IUserDatabase>().GetAllUsersAsync(default)).Single(a => a.UserId == userId).PrimaryTeamId;

    private async Task<int?> WaitForPrimaryTeamIdAsync(int userId, int? expected)
    {
        // A team save is not expected to set the primary team at once. This polls every 100 ms for
        // up to 5 s and returns the last value, so a failure shows what was actually found.
        var stop = DateTime.UtcNow.AddSeconds(5);
        int? actual;
        while ((actual = await PrimaryTeamIdAsync(userId)) != expected && DateTime.UtcNow < stop)
            await Task.Delay(100);
        return actual;
    }

    private Task SaveTimelineAsync(string key, int ownerId, string schemaName, params string[] tags) =>
        Get<ITimelineService>().SaveTimelineAsync(
            new Timeline { TimelineKey = key, OwnerId = ownerId, UserId = ownerId, SchemaName = schemaName, Tags = tags.ToList() }, default);

    [Fact]
    public async Task SavingTeamGivesMemberPrimaryTeamAndRemovingTakesItAway()
    {
        var member = await UserAsync("member");
        var environmentOnly = await UserAsync("environment");
        var teams = Get<TeamDatabase>();
        var team = await teams.SaveAsync(new Team
        {
            Members =
            {
                new TeamMember { UserId = member.UserId },
                new TeamMember { UserId = environmentOnly.UserId, EnvironmentId = "laptop" }
            }
        }, default);

        Assert.Equal(team.Id, await WaitForPrimaryTeamIdAsync(member.UserId, team.Id));

        // Removing the member and saving again takes the primary team away.
        team.Members.RemoveAll(a => a.UserId == member.UserId);
        await teams.SaveAsync(team, default);

        Assert.Null(await WaitForPrimaryTeamIdAsync(member.UserId, null));
        Assert.Null(await PrimaryTeamIdAsync(environmentOnly.UserId));
    }

    [Fact]
    public async Task GroupByPrimaryTeamGroupsByTeamAndLeavesOutUsersWithoutOne()
    {
        var first = await UserAsync("first");
        var second = await UserAsync("second");
        var loner = await UserAsync("loner");
        var teams = Get<TeamDatabase>();
        var team = await teams.SaveAsync(new Team
        {
            Members = { new TeamMember { UserId = first.UserId }, new TeamMember { UserId = second.UserId } }
        }, default);
        // The primary team is set directly here, so the test does not wait on the team save.
        await Get<UserService>().SetPrimaryTeamAsync(first.UserId, team.Id, default);
        await Get<UserService>().SetPrimaryTeamAsync(second.UserId, team.Id, default);

        var ids = new[] { first.UserId, second.UserId, loner.UserId };
        var users = (await Get<IUserDatabase>().GetAllUsersAsync(default)).Where(a => ids.Contains(a.UserId));
        var teamById = (await teams.GetAllAsync(default)).ToDictionary(a => a.Id);

        // The loner has no primary team, so only one group is left, keyed by the team.
        var group = Assert.Single(users.GroupByPrimaryTeam(a => a, teamById));
        Assert.Equal(team.Id, group.Key.Id);
        // Ordered by id because the order within a group is not part of what is checked.
        Assert.Equal(new[] { first.UserId, second.UserId }, group.Select(a => a.UserId).OrderBy(a => a));
    }

    [Fact]
    public async Task MergingCopiesNewTagsIntoServerTagTimelineAndDeletesSource()
    {
        var owner = await UserAsync("owner");
        var tagger = await UserAsync("tagger", administrator: true);
        // Keys include the user id so they stay unique across tests on the shared server.
        await SaveTimelineAsync($"tags-{owner.UserId}", owner.UserId, ServerTagTimelineService.ServerTagSchemaName, "a");
        await SaveTimelineAsync($"source-{owner.UserId}", owner.UserId, null, "a", "b");

        var service = ServiceFor(await OperationsAsync(tagger));
        await service.MergeTimelineIntoServerTagTimelineAsync($"source-{owner.UserId}", default);

        var timelines = Get<ITimelineService>();
        // "a" was already present, so only "b" is added and nothing is doubled. The source
        // timeline is deleted.
        Assert.Equal(new[] { "a", "b" }, (await timelines.GetTimelineAsync($"tags-{owner.UserId}", default)).Tags);
        Assert.Null(await timelines.GetTimelineAsync($"source-{owner.UserId}", default));
    }

    [Fact]
    public async Task MergingFailsForUnknownTimelineSameTimelineAndOwnerWithoutServerTagTimeline()
    {
        var owner = await UserAsync("untagged");
        var tagged = await UserAsync("tagged");
        var tagger = await UserAsync("tagger", administrator: true);
        await SaveTimelineAsync($"solo-{owner.UserId}", owner.UserId, null, "a");
        await SaveTimelineAsync($"tags-{tagged.UserId}", tagged.UserId, ServerTagTimelineService.ServerTagSchemaName, "a");
        var service = ServiceFor(await OperationsAsync(tagger));

        // Each failure has its own exception type and exact message.
        var unknown = await Assert.ThrowsAsync<NotFoundException>(() => service.MergeTimelineIntoServerTagTimelineAsync("missing", default));
        Assert.Equal("Timeline missing not found!", unknown.Message);
        var noServerTags = await Assert.ThrowsAsync<OperationValidationException>(
            () => service.MergeTimelineIntoServerTagTimelineAsync($"solo-{owner.UserId}", default));
        Assert.Equal($"Server tag timeline for user {owner.UserId} not found!", noServerTags.Message);
        var same = await Assert.ThrowsAsync<OperationValidationException>(
            () => service.MergeTimelineIntoServerTagTimelineAsync($"tags-{tagged.UserId}", default));
        Assert.Equal("Cannot merge same timeline!", same.Message);
    }

    [Fact]
    public async Task MergingIsRefusedWithoutUseTagging()
    {
        var user = await UserAsync("plain");
        await SaveTimelineAsync($"tags-{user.UserId}", user.UserId, ServerTagTimelineService.ServerTagSchemaName);
        await SaveTimelineAsync($"source-{user.UserId}", user.UserId, null, "a");

        var service = ServiceFor(await OperationsAsync(user));

        // A user without the operation is refused, and the source timeline is kept.
        await Assert.ThrowsAsync<NotAuthorizedException>(() => service.MergeTimelineIntoServerTagTimelineAsync($"source-{user.UserId}", default));
        Assert.NotNull(await Get<ITimelineService>().GetTimelineAsync($"source-{user.UserId}", default));
    }

    [Fact]
    public async Task TimelineLockHasOneHolderAndWaiterTimesOut()
    {
        var locks = Get<TimelineLockService>();

        // While the first lock is held, a second request for the same key gives up after 50 ms.
        // Once the first lock is disposed, the same 50 ms request succeeds.
        using (await locks.LockTimelineForUpdateAsync("locked", TimeSpan.FromSeconds(1), default))
            await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("locked", TimeSpan.FromMilliseconds(50), default));

        (await locks.LockTimelineForUpdateAsync("locked", TimeSpan.FromMilliseconds(50), default)).Dispose();
    }
}
