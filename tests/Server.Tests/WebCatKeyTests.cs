using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Each test starts its own server in its own temp folder because the tests change global settings
/// and licences.
/// </summary>
public class WebCatKeyTests
{
    // The collection ApiKeyDeriver reads, as the first commit names it.
    private const string DerivedKeyCollection = "xxx-xxx";

    private static async Task SetAsync(TestServer server, string key, object value)
    {
        using var updater = await server.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    /// <summary>
    /// Writes LicenseToken.Empty as the licence; the hashed provider needs a licence status before
    /// it gives a key.
    /// </summary>
    private static Task WriteTrialAsync(TestServer server) =>
        server.Services.GetRequiredService<LicenseWriter>().WriteLicenseAsync(LicenseToken.Empty, CancellationToken.None);

    [Fact]
    public async Task CloudProviderFollowsTheSetting()
    {
        using var server = TestServer.Start();
        var provider = server.Services.GetRequiredService<CloudWebCatApiKeyProvider>();

        await SetAsync(server, "automaticCategoryAssignment.apiKey", "first-key");
        Assert.Equal("first-key", await provider.GetApiKeyAsync());

        // The provider reads the setting on every call, so the new key shows at once.
        await SetAsync(server, "automaticCategoryAssignment.apiKey", "second-key");
        Assert.Equal("second-key", await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task ProviderFollowsMultitenancy()
    {
        using var server = TestServer.Start();
        // The provider is chosen when resolved: hashed by default, cloud once multitenancy is
        // enabled.
        Assert.IsType<HashedWebCatApiKeyProvider>(server.Services.GetRequiredService<IWebCatApiKeyProvider>());

        await SetAsync(server, "multitenancy.enabled", true);
        Assert.IsType<CloudWebCatApiKeyProvider>(server.Services.GetRequiredService<IWebCatApiKeyProvider>());
    }

    [Fact]
    public async Task HashedProviderDerivesTheKeyOfTheEarliestDocument()
    {
        using var server = TestServer.Start();
        var provider = server.Services.GetRequiredService<HashedWebCatApiKeyProvider>();
        var database = server.Services.GetRequiredService<DocumentDatabase>();
        await database.SaveAsync(DerivedKeyCollection, "1", new { Name = "first" }, CancellationToken.None);

        // No licence status: no key.
        Assert.Null(await provider.GetApiKeyAsync());

        await WriteTrialAsync(server);
        // The key prefix comes from the day of the single stored document's UpdatedUtcTime.
        var metadata = await database.GetMetadataAsync(DerivedKeyCollection, DocumentQuery.All, CancellationToken.None).ToArrayAsync();
        var dayBytes = BitConverter.GetBytes(DateOnly.FromDateTime(metadata.Single().UpdatedUtcTime).DayNumber);

        var key = await provider.GetApiKeyAsync();
        // An int gives 4 bytes, which Base64 turns into 8 characters, so a longer key means more
        // follows the prefix.
        Assert.StartsWith(Convert.ToBase64String(dayBytes), key);
        Assert.True(key.Length > 8);
    }

    [Fact]
    public async Task HashedProviderGivesNullWithoutDocuments()
    {
        using var server = TestServer.Start();
        await WriteTrialAsync(server);

        // A licence without any document in the collection still gives no key.
        Assert.Null(await server.Services.GetRequiredService<HashedWebCatApiKeyProvider>().GetApiKeyAsync());
    }
}
