using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace Server.Tests;

public class ScreenshotsAndSetupTests
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task ScreenshotSettingsAreSavedAndSurviveRestart()
    {
        using var server = TestServer.Start();
        // The defaults are: disabled, no folder and no day limit.
        var defaults = await GetScreenshotsSettingsAsync(server.Client());
        Assert.False(defaults.Enabled);
        Assert.Null(defaults.Dir);
        Assert.Null(defaults.KeepDays);

        var dir = Path.Combine(server.DataDir, "Shots");
        // Settings are sent as query parameters with no body. The path is escaped because it holds
        // separators and a colon.
        await PostAsync(server.Client(), "ui-api/screenshotsSettings?screenshotsEnabled=true&isPathDefault=false&daysLimitValue=30&path="
            + Uri.EscapeDataString(dir));
        AssertSettings(await GetScreenshotsSettingsAsync(server.Client()), true, dir, 30);

        // After a restart the settings are read back from the data folder.
        using var restarted = server.Restart();
        AssertSettings(await GetScreenshotsSettingsAsync(restarted.Client()), true, dir, 30);

        // Posting only screenshotsEnabled=false turns screenshots off but keeps the folder and the
        // 30-day limit.
        await PostAsync(restarted.Client(), "ui-api/screenshotsSettings?screenshotsEnabled=false");
        AssertSettings(await GetScreenshotsSettingsAsync(restarted.Client()), false, dir, 30);
    }

    [Fact]
    public async Task UserWithoutPermissionIsRefusedScreenshotSettings()
    {
        using var server = TestServer.Start();
        await server.CreateUserAsync("plain", "plain-password");
        var client = server.Client("plain", "plain-password");

        // Reading and saving are both refused with 403 for a user without the permission.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true", null)).StatusCode);
    }

    [Fact]
    public async Task SetupAnswersOnFreshServerAndWithDeploymentContent()
    {
        using var server = TestServer.Start();
        var client = server.Client();
        // A fresh server answers 200 before any deployment content is stored.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("ui-api/setup")).StatusCode);

        var appSettings = server.Services.GetRequiredService<GlobalAppSettings>();
        // The updater is committed and disposed before the next GET reads the settings.
        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("deploymentContent", new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = " http://tracker.test/ " } });
            await updater.CommitAsync();
        }
        var content = JsonSerializer.Deserialize<DeploymentFileDto>(await client.GetStringAsync("ui-api/setup"), WebJson);
        Assert.Equal("http://tracker.test", content.Server.Url);
    }

    [Fact]
    public async Task CheckUserIsValidOnlyForExistingAccount()
    {
        using var server = TestServer.Start();
        await server.CreateUserAsync("carol", "carol-password");
        var client = server.Client();

        // An empty name and an unknown name are both Invalid. The look-up ignores case, so "Carol"
        // finds "carol".
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(client, ""));
        Assert.Equal(ClientValidStatus.Invalid, await CheckUserAsync(client, "nobody"));
        Assert.Equal(ClientValidStatus.Valid, await CheckUserAsync(client, "Carol"));
        // Carol herself is refused, so being signed in is not enough to check a user.
        var carol = await server.Client("carol", "carol-password").GetAsync("ui-api/setup/checkUser?clientUsername=carol");
        Assert.Equal(HttpStatusCode.Forbidden, carol.StatusCode);
    }

    [Fact]
    public async Task PostDownloadsTrackerSettingsWithServerUrl()
    {
        using var server = TestServer.Start();
        var response = await server.Client().PostAsync("ui-api/setup", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The settings file is sent as a download with this name.
        Assert.Equal("ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.FileName);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // The URLs are compared as Uri objects, so a missing root slash on either side makes no
        // difference.
        Assert.Equal(new Uri(server.Url), new Uri(json.RootElement.GetProperty("server").GetProperty("url").GetString()));
        // The downloaded file carries "_override": "forbid".
        Assert.Equal("forbid", json.RootElement.GetProperty("_override").GetString());

        await server.CreateUserAsync("plain", "plain-password");
        var plain = await server.Client("plain", "plain-password").PostAsync("ui-api/setup", null);
        Assert.Equal(HttpStatusCode.Forbidden, plain.StatusCode);
    }

    private static async Task<ScreenshotsSettingsViewModel> GetScreenshotsSettingsAsync(HttpClient client)
    {
        return JsonSerializer.Deserialize<ScreenshotsSettingsViewModel>(await client.GetStringAsync("ui-api/screenshotsSettings"), WebJson);
    }

    private static async Task PostAsync(HttpClient client, string uri)
    {
        (await client.PostAsync(uri, null)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The folder and day limit are compared too, since turning screenshots off must keep them.
    /// </summary>
    private static void AssertSettings(ScreenshotsSettingsViewModel settings, bool enabled, string dir, int keepDays)
    {
        Assert.Equal(enabled, settings.Enabled);
        Assert.Equal(dir, settings.Dir);
        Assert.Equal(keepDays, settings.KeepDays);
    }

    private static async Task<ClientValidStatus> CheckUserAsync(HttpClient client, string username)
    {
        var body = await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=" + Uri.EscapeDataString(username));
        // The status arrives as a JSON string, so its quotes are trimmed before the enum name is
        // parsed.
        return Enum.Parse<ClientValidStatus>(body.Trim('"'));
    }
}
