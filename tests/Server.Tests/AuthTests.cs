using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Requests are found by class name; the route "ui-api/requests/AuthTestsPing" reaches this one.
/// </summary>
[UiRequest(UiRequestAccess.NoAuthentication)]
public class AuthTestsPing : IRequest
{
    public string Text { get; set; }

    public Task<object> HandleAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        return Task.FromResult<object>("pong " + Text);
    }
}

/// <summary>
/// An anonymous caller gets 401 before HandleAsync runs.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public class AuthTestsWhoAmI : IRequest
{
    public Task<object> HandleAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        return Task.FromResult<object>(services.GetRequiredService<IUserAccessor>().User.Username);
    }
}

/// <summary>
/// All tests of this class share one server, so each test that creates a user uses its own name.
/// </summary>
public class AuthTests : IClassFixture<ServerFixture>
{
    private readonly TestServer _server;

    public AuthTests(ServerFixture fixture)
    {
        _server = fixture.Server;
    }

    /// <summary>
    /// Posted with no body, since the request has no properties.
    /// </summary>
    private static Task<HttpResponseMessage> WhoAmIAsync(HttpClient client) =>
        client.PostAsync("ui-api/requests/AuthTestsWhoAmI", null);

    [Fact]
    public async Task WrongPasswordIsChallenged()
    {
        // Client(name, password) signs in with Basic authentication. Client() is the admin, and
        // Client(null) is anonymous.
        var response = await _server.Client("admin", "wrong").GetAsync("ui-api/license");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // The challenge names the Basic scheme, so a caller knows how to retry.
        Assert.Equal("Basic", response.Headers.WwwAuthenticate.Single().Scheme);
    }

    [Fact]
    public async Task UnknownUserIsRefused()
    {
        var response = await _server.Client("nobody", "admin-password").GetAsync("ui-api/license");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task UserWithoutTheOperationIsForbidden()
    {
        // A new user has no role. Sign-in succeeds but the operation is missing, so the answer is
        // 403, not 401.
        await _server.CreateUserAsync("no-role-user", "secret-2");

        var response = await _server.Client("no-role-user", "secret-2")
            .PostAsJsonAsync("ui-api/license", new { LicenseType = "trial" });

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task UnknownRequestIsNotFound()
    {
        var response = await _server.Client().PostAsync("ui-api/requests/nope", null);

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task NoAuthenticationRequestAnswersAnonymousCaller()
    {
        var response = await _server.Client(null).PostAsJsonAsync("ui-api/requests/AuthTestsPing", new { Text = "hi" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The string result comes back as a JSON string, hence ReadFromJsonAsync<string>.
        Assert.Equal("pong hi", await response.Content.ReadFromJsonAsync<string>());
    }

    [Fact]
    public async Task AuthenticatedRequestRefusesAnonymousCaller()
    {
        // The same request is refused anonymously and answered for the admin.
        Assert.Equal(HttpStatusCode.Unauthorized, (await WhoAmIAsync(_server.Client(null))).StatusCode);
        Assert.Equal("admin", await (await WhoAmIAsync(_server.Client())).Content.ReadFromJsonAsync<string>());
    }
}
