using System.Reflection;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server.Web;
using Xunit;

namespace Server.Tests;

public class StoreTests
{
    [Fact]
    public void RunningServersKeyRingIsEncryptedAndReadsBackAfterRestart_AndADamagedKeyFileIsDeleted()
    {
        using var server = TestServer.Start();
        var protectedText = CreateProtector(server).Protect("payload");
        var keyRing = Path.Combine(server.DataDir, "KeyRing");
        var file = Assert.Single(Directory.GetFiles(keyRing, "*.xml"));
        // The key file on disk is encrypted, so it holds no plain <key element.
        Assert.DoesNotContain("<key", File.ReadAllText(file));
        var damaged = File.ReadAllBytes(file);
        // One bit in the middle of a copy is flipped to damage it; the original file is left as it
        // is.
        damaged[damaged.Length / 2] ^= 1;
        File.WriteAllBytes(Path.Combine(keyRing, "damaged.xml"), damaged);

        using var restarted = server.Restart();
        // Text protected before the restart still unprotects, so the key ring was read back.
        Assert.Equal("payload", CreateProtector(restarted).Unprotect(protectedText));
        // On restart the damaged copy is deleted, and the original is the only file left. The log
        // names the damaged path.
        Assert.Equal(file, Assert.Single(Directory.GetFiles(keyRing, "*.xml")));
        var log = File.ReadAllText(Path.Combine(restarted.DataDir, "Logs", "server.log"));
        Assert.Contains("XML for data protection is damaged or invalid. Regenerating XML keyring. " + Path.Combine(keyRing, "damaged.xml"), log);
    }

    private static IDataProtector CreateProtector(TestServer server)
    {
        // The web host's own services, where Startup set up data protection.
        var webHost = server.Services.GetRequiredService<IWebHost>();
        // Reads the private field "_host" by reflection. If it is renamed, GetField gives null and
        // GetValue throws.
        var host = (IHost)typeof(KestrelWebHost).GetField("_host", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(webHost);
        return host.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("StoreTests");
    }
}
