using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Server.Shell;

// The server keeps process-wide state (the log writer, the console, the current directory).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The real host (WebHostController + Startup) on a free 127.0.0.1 port, with the first
/// administrator "admin" / "admin-password".
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly WebHostController _controller;
    private bool _ownsDataDir;
    private bool _stopped;

    /// <summary>
    /// Starts the host at once, so a constructed instance is always running until Stop.
    /// </summary>
    private TestServer(string dataDir, bool ownsDataDir)
    {
        DataDir = dataDir;
        _ownsDataDir = ownsDataDir;
        var arguments = new ServerStartupArguments
        {
            DataDir = dataDir,
            Url = "http://127.0.0.1:0",
            AdminUsername = "admin",
            AdminPassword = "admin-password"
        };
        // The controller's clock is the time since this instance was built; a restarted server
        // starts again from zero.
        var appTime = Stopwatch.StartNew();
        _controller = Program.CreateController(arguments, () => appTime.Elapsed);
        // Port 0 lets the OS pick a free port, so the returned Url, not the requested one, holds
        // the real port.
        Url = _controller.Initialize<Startup>(arguments, Array.Empty<Assembly>(), start: true);
        // Reads the private "_serviceProvider" field by name; if that field is renamed, GetField
        // returns null and GetValue throws here.
        Services = (IServiceProvider)typeof(WebHostController)
            .GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(_controller);
    }

    public string Url { get; }

    public string DataDir { get; }

    /// <summary>
    /// The program's container.
    /// </summary>
    public IServiceProvider Services { get; }

    public static TestServer Start(string dataDir = null)
    {
        // Only a folder made up here is deleted on Dispose; a folder the caller passes in is kept.
        var ownsDataDir = dataDir == null;
        dataDir ??= Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
        return new TestServer(dataDir, ownsDataDir);
    }

    public HttpClient Client(string username = "admin", string password = "admin-password")
    {
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        // A null username gives a client with no Authorization header.
        if (username != null)
        {
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
        }
        return client;
    }

    public async Task<ServerUser> CreateUserAsync(string username, string password)
    {
        var userService = Services.GetRequiredService<UserService>();
        await userService.CreateUserAsync(new ManicTimeUser(username, null, true), CancellationToken.None);
        return await userService.ResetPasswordHardAsync(new ManicTimeUser(username, null, true) { Password = password }, CancellationToken.None);
    }

    /// <summary>
    /// Stops this server and starts a new one on the same data folder.
    /// </summary>
    public TestServer Restart()
    {
        // Ownership of the folder moves to the new server, so a later Dispose of this instance
        // leaves the data the new one uses in place.
        var ownsDataDir = _ownsDataDir;
        _ownsDataDir = false;
        Stop();
        return new TestServer(DataDir, ownsDataDir);
    }

    public void Dispose()
    {
        Stop();
        try
        {
            if (_ownsDataDir)
                Directory.Delete(DataDir, true);
        }
        catch (IOException)
        {
            // a late log line may still be writing; the temp folder is left behind
        }
    }

    private void Stop()
    {
        // Stop runs once, so a Restart followed by Dispose does not stop the host twice.
        if (_stopped)
            return;
        _stopped = true;
        _controller.Stop("test server disposed");
        _controller.Shutdown();
        // The container is disposed only after the host has shut down.
        if (Services is IAsyncDisposable disposable)
            disposable.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
