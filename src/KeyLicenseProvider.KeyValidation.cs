using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A key is the encoded DES encryption of the RSA signature followed by the signed body: the
/// initialization block, a count of random bytes, the random bytes and the licence text. It
/// passes only when the current settings hold the licence parameters and the signature verifies
/// against their RSA key.
/// </summary>
partial class KeyLicenseProvider
{
    // The DES key and IV are licence parameters held in the hidden string table, a stand-in here.
    private const int DesKeyEntry = 1;
    private const int DesIvEntry = 2;

    static KeyLicenseProvider()
    {
        desKey = wan(StringTable.xsp(DesKeyEntry), 0);
        desIV = wan(StringTable.xsp(DesIvEntry), 0);
    }

    /// <summary>
    /// The 8-byte initialization block derived from the "Initialization Vector" text and the priority.
    /// </summary>
    private static byte[] wan(string description, int priority)
    {
        var text = (description ?? string.Empty) + priority.ToString(CultureInfo.InvariantCulture);
        return SHA256.HashData(Encoding.UTF8.GetBytes(text)).Take(8).ToArray();
    }

    private string waq(ReportSettings config, byte[] initializationVector, byte[] plainTextBytes, int randomCharacterCount)
    {
        var block = PadToBlockSize(initializationVector);
        var body = block
            .Append((byte)randomCharacterCount)
            .Concat(RandomNumberGenerator.GetBytes(randomCharacterCount))
            .Concat(plainTextBytes)
            .ToArray();
        var signature = CryptoUtilities.SignData(config.SigningProvider, body);
        return EncryptToString(signature.Concat(body).ToArray(), config.Kind);
    }

    /// <summary>
    /// Null when no licence parameters are loaded or the key fails to decode, decrypt or verify.
    /// With <paramref name="flag"/> set, <paramref name="text"/> gets the licence text.
    /// </summary>
    private LicenseInfo __neac246d156cce3167223053c(string licenseKey, LicenseUsageMode mode, bool flag, ref string text)
    {
        var config = currentEnvelope;
        if (string.IsNullOrWhiteSpace(licenseKey) || config?.Description == null)
            return null;

        try
        {
            var data = DecryptToBytes(licenseKey.Trim(), config.Kind);
            var signatureLength = config.SigningProvider.KeySize / 8;
            var signature = data.Take(signatureLength).ToArray();
            var body = data.Skip(signatureLength).ToArray();
            var block = PadToBlockSize(wan(config.Description, config.Priority));
            if (body.Length <= block.Length
                || !CryptoUtilities.ArraysEqual(body.Take(block.Length).ToArray(), block)
                || !CryptoUtilities.VerifyData(config.SigningProvider, body, signature))
                return null;

            var start = block.Length + 1 + body[block.Length];
            var licenseText = Encoding.UTF8.GetString(body, start, body.Length - start);
            if (flag)
                text = licenseText;
            return new LicenseInfo(licenseKey, 1, licenseText);
        }
        catch (Exception e)
        {
            LogLicenseError(LicensingMessages.ReadErrorSource, e.Message);
            return null;
        }
    }

    private LicenseInfo __neac246d156cce3167223053c(string licenseKey, LicenseContext context, Type type)
    {
        string error = null;
        return __neac246d156cce3167223053c(licenseKey, context.UsageMode, false, ref error);
    }
}
