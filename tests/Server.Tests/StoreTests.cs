using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;
using Xunit;

namespace Server.Tests;

public class StoreTests
{
    [Fact]
    public void MissingOrNullKeyGivesDefault()
    {
        var snapshot = new GlobalAppSettings(NewDir()).GetSnapshot();
        Assert.Null(snapshot.Get<string>("no.such.key"));
        Assert.Equal(0, snapshot.Get<int>(null));
        Assert.Equal(ManicTimeInternalIdentityNames.AuthenticationTypeManicTime, snapshot.AuthenticationType());
        Assert.Null(snapshot.GetClientSettings().DeserializeGlobal());
    }

    [Fact]
    public async Task SettingWrittenThroughUpdaterSurvivesRestart()
    {
        using var server = TestServer.Start();
        var appSettings = server.Services.GetRequiredService<GlobalAppSettings>();
        var notified = 0;
        using (appSettings.Subscribe(_ => notified++))
        using (var updater = await appSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("automaticCategoryAssignment.apiKey", "key-1");
            updater.Set("clientSettings.global", JsonSerializer.Serialize(
                new GlobalClientSettings { Licensing = new LicensingClientSettings { License = "licence text" } }));
            updater.Set("removed.key", "x");
            updater.Set<string>("removed.key", null);
            await updater.CommitAsync();
        }
        Assert.Equal(1, notified);

        using var restarted = server.Restart();
        var snapshot = restarted.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot();
        Assert.Equal("key-1", snapshot.Get<string>("automaticCategoryAssignment.apiKey"));
        Assert.Equal("licence text", snapshot.GetClientSettings().DeserializeGlobal().Licensing.License);
        Assert.Null(snapshot.Get<string>("removed.key"));
    }

    [Fact]
    public async Task DocumentsAreStoredByCollectionAndIdsAreNeverReused()
    {
        var database = new DocumentDatabase(new GlobalAppSettings(NewDir()));
        var id = await database.NextIdAsync("things", CancellationToken.None);
        await database.SaveAsync("things", id.ToString(), new Thing { Name = "a" }, CancellationToken.None);

        Assert.Equal("a", (await database.GetAsync<Thing>("things", "1", CancellationToken.None)).Name);
        Assert.Empty(await database.GetAllAsync<Thing>("other", CancellationToken.None));
        var metadata = await database.GetMetadataAsync("things", DocumentQuery.All, CancellationToken.None).ToArrayAsync();
        Assert.True(Assert.Single(metadata).UpdatedUtcTime > DateTime.UtcNow.AddMinutes(-1));

        Assert.True(await database.DeleteAsync("things", "1", CancellationToken.None));
        Assert.Null(await database.GetAsync<Thing>("things", "1", CancellationToken.None));
        Assert.Equal(2, await database.NextIdAsync("things", CancellationToken.None));
    }

    [Fact]
    public void RunningServersKeyRingIsEncryptedAndReadsBackAfterRestart()
    {
        using var server = TestServer.Start();
        var protectedText = CreateProtector(server).Protect("payload");
        var file = Assert.Single(Directory.GetFiles(Path.Combine(server.DataDir, "KeyRing"), "*.xml"));
        Assert.DoesNotContain("<key", File.ReadAllText(file));

        using var restarted = server.Restart();
        Assert.Equal("payload", CreateProtector(restarted).Unprotect(protectedText));
        Assert.Equal(file, Assert.Single(Directory.GetFiles(Path.Combine(restarted.DataDir, "KeyRing"), "*.xml")));
    }

    [Fact]
    public void DamagedKeyFileIsDeletedAndLogged()
    {
        InitializeCiphers();
        var dataDir = NewDir();
        var logger = new ErrorCounter();
        var repository = new DataProtectionKeyRepository(new GlobalAppSettings(dataDir).GetSnapshot(), logger);
        repository.StoreElement(new XElement("key", "good"), "good");
        var keyRing = Path.Combine(dataDir, "KeyRing");
        var damaged = File.ReadAllBytes(Path.Combine(keyRing, "good.xml"));
        damaged[damaged.Length / 2] ^= 1;
        File.WriteAllBytes(Path.Combine(keyRing, "bad.xml"), damaged);

        Assert.Equal("good", Assert.Single(repository.GetAllElements()).Value);
        Assert.False(File.Exists(Path.Combine(keyRing, "bad.xml")));
        Assert.Equal(1, logger.Errors);
    }

    [Fact]
    public void TripleDesCipherRoundTrips()
    {
        InitializeCiphers();
        var encrypted = TripleDesCipher.Encrypt("secret text");
        Assert.NotEqual("secret text", encrypted);
        Assert.Equal("secret text", TripleDesCipher.Decrypt(encrypted));
    }

    [Fact]
    public void CipherSetupRoundTripsAndRefusesDamagedData()
    {
        InitializeCiphers();
        var element = new XElement("key", new XAttribute("id", "1"), "value");
        var data = CipherSetup.Write(element);
        Assert.Equal(element.ToString(), CipherSetup.Read(data).ToString());

        data[data.Length / 2] ^= 1;
        Assert.ThrowsAny<Exception>(() => CipherSetup.Read(data));
    }

    private static void InitializeCiphers()
    {
        CryptoBootstrap.InitializeKey();
        CryptoBootstrap.InitializeIv();
    }

    private static string NewDir()
    {
        return Path.Combine(Path.GetTempPath(), "store-tests-" + Guid.NewGuid().ToString("N"));
    }

    private static IDataProtector CreateProtector(TestServer server)
    {
        // The web host's own services, where Startup set up data protection.
        var webHost = server.Services.GetRequiredService<IWebHost>();
        var host = (IHost)typeof(KestrelWebHost).GetField("_host", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(webHost);
        return host.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("StoreTests");
    }

    public class Thing
    {
        public string Name { get; set; }
    }

    private class ErrorCounter : ILoggerFactory, ILogger
    {
        public int Errors { get; private set; }

        public ILogger CreateLogger(string categoryName) => this;

        public void AddProvider(ILoggerProvider provider) { }

        public void Dispose() { }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (logLevel == LogLevel.Error)
                Errors++;
        }
    }
}
