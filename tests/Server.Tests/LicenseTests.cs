using System.Net.Http.Json;
using System.Text.Json;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;
using Xunit;

namespace Server.Tests;

public class LicenseTests
{
    /// <summary>
    /// Web defaults use camelCase names and match property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    // A null result comes back as an empty body (204) or as "null".
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response) where T : class
    {
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // A blank body, such as the empty body of a 204 response, is read as null.
        return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<T>(text, WebJson);
    }

    private static async Task<LicenseViewModel> GetLicenseAsync(HttpClient client) =>
        await ReadAsync<LicenseViewModel>(await client.GetAsync("ui-api/license"));

    private static async Task<LicenseCheckResult> CheckAsync(HttpClient client, string name, string key) =>
        await ReadAsync<LicenseCheckResult>(await client.GetAsync($"ui-api/license/check?licenseName={name}&licenseKey={key}"));

    [Fact]
    public void TokenFormatParsesBack()
    {
        // The empty token survives a format and parse round trip.
        Assert.Equal(LicenseToken.Empty, LicenseToken.Parse(LicenseToken.Empty.Format()));

        // The key is trimmed, so " ABC " becomes "ABC", while the code is kept as given.
        var licensed = LicenseToken.Parse(LicenseToken.Create(" ABC ", "XYZ-123").Format());
        Assert.Equal(LicenseKind.Licensed, licensed.Kind);
        Assert.Equal("ABC", licensed.Key);
        Assert.Equal("XYZ-123", licensed.Code);

        // Null, empty and blank text parse to null, and so does a token made without a code.
        Assert.Null(LicenseToken.Parse(null));
        Assert.Null(LicenseToken.Parse(""));
        Assert.Null(LicenseToken.Parse("  "));
        Assert.Null(LicenseToken.Parse(LicenseToken.Create("ABC", null).Format()));
    }

    [Fact]
    public async Task TrialIsSavedAndReadBack()
    {
        using var server = TestServer.Start();
        var client = server.Client();
        // A fresh server has no license, so GET gives null.
        Assert.Null(await GetLicenseAsync(client));

        (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();

        Assert.Equal("trial", (await GetLicenseAsync(client)).LicenseType);
        // After a restart the value is read back from the data folder.
        using var restarted = server.Restart();
        Assert.Equal("trial", (await GetLicenseAsync(restarted.Client())).LicenseType);
    }

    [Fact]
    public async Task KeyIsRefused()
    {
        using var server = TestServer.Start();
        var client = server.Client();

        var post = await client.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "ABC", licenseKey = "XYZ" });
        // The POST succeeds but stores nothing. The check reports "Invalid", even for an empty
        // name and key.
        post.EnsureSuccessStatusCode();

        Assert.Null(await GetLicenseAsync(client));
        Assert.Equal("Invalid", (await CheckAsync(client, "ABC", "XYZ")).ErrorMessage);
        Assert.Equal("Invalid", (await CheckAsync(client, "", "")).ErrorMessage);
    }

    [Fact]
    public async Task NonAdministratorGetsNothing()
    {
        using var server = TestServer.Start();
        (await server.Client().PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        await server.CreateUserAsync("user", "user-password");
        var client = server.Client("user", "user-password");

        // A non-administrator gets no license. The check gives a result whose fields are all null
        // rather than an error.
        Assert.Null(await GetLicenseAsync(client));
        var check = await CheckAsync(client, "ABC", "XYZ");
        Assert.Null(check.ErrorMessage);
        Assert.Null(check.FreeUpgradeExpirationDate);
        Assert.Null(check.Quantity);
    }

    [Fact]
    public void Base32AndDashedHexRoundTrip()
    {
        // The bytes are 13, 26, … 260. The last one is cast to a byte, so 260 wraps to 4.
        var data = Enumerable.Range(1, 20).Select(i => (byte)(i * 13)).ToArray();

        var base32 = CryptoUtilities.Encode(data, EncodingFormat.Base32);
        Assert.Equal(data, CryptoUtilities.Decode(base32, EncodingFormat.Base32));
        // Lower-case Base32 decodes to the same bytes.
        Assert.Equal(data, CryptoUtilities.FromBase32(base32.ToLowerInvariant()));

        var hex = CryptoUtilities.Encode(data, EncodingFormat.Hex);
        Assert.Contains("-", hex);
        Assert.Equal(data, CryptoUtilities.Decode(hex, EncodingFormat.Hex));
        // Three digits do not form whole dashed pairs, so decoding throws FormatException.
        Assert.Throws<FormatException>(() => CryptoUtilities.FromDashedHex("ABC"));
    }

    [Fact]
    public void ReportSettingsXmlLoadsBackWithItsRsaKey()
    {
        var settings = new ReportSettings { Title = "title", Description = "vector", Kind = EncodingFormat.Base32, IsShared = false };

        var loaded = new ReportSettings();
        // SaveToXml(true) writes the keys too. A signature made with the loaded key verifies with
        // the original key.
        loaded.LoadFromXml(settings.SaveToXml(true));

        Assert.Equal("title", loaded.Title);
        Assert.Equal("vector", loaded.Description);
        Assert.Equal(EncodingFormat.Base32, loaded.Kind);
        Assert.False(loaded.IsShared);
        Assert.Equal(settings.PrimaryKey, loaded.PrimaryKey);
        Assert.Equal(settings.SecondaryKey, loaded.SecondaryKey);
        var data = new byte[] { 1, 2, 3 };
        Assert.True(CryptoUtilities.VerifyData(settings.SigningProvider, data, CryptoUtilities.SignData(loaded.SigningProvider, data)));
    }

    [Fact]
    public void DigitCodecDecodesEveryDigit()
    {
        // Each character gives one byte, and case does not matter, so "1A3f" gives 1, 10, 3 and
        // 15. Null gives null, and a non-hex digit throws ArgumentException.
        Assert.Equal(new byte[] { 1, 10, 3, 15 }, DigitCodec.DecodeToBytes("1A3f"));
        Assert.Null(DigitCodec.DecodeToBytes(null));
        Assert.Throws<ArgumentException>(() => DigitCodec.DecodeToBytes("1G"));
    }
}
