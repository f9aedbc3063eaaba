using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// AES (CBC) for the key ring files, keyed by CryptoBootstrap. The encrypted text starts with the
/// SHA-256 of the XML, so damaged data throws on Read instead of giving other XML.
/// </summary>
internal static class CipherSetup
{
    private static byte[] _key;

    private static byte[] _iv;

    internal static void SetKey(byte[] key)
    {
        _key = key;
    }

    internal static void SetIv(byte[] iv)
    {
        _iv = iv;
    }

    internal static byte[] Write(XElement element)
    {
        var xml = Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting));
        using var aes = CreateAes();
        return aes.EncryptCbc(SHA256.HashData(xml).Concat(xml).ToArray(), _iv);
    }

    internal static XElement Read(byte[] data)
    {
        using var aes = CreateAes();
        var plain = aes.DecryptCbc(data, _iv);
        if (plain.Length < SHA256.HashSizeInBytes || !SHA256.HashData(plain.AsSpan(SHA256.HashSizeInBytes)).AsSpan().SequenceEqual(plain.AsSpan(0, SHA256.HashSizeInBytes)))
            throw new CryptographicException("The encrypted XML is damaged.");
        return XElement.Parse(Encoding.UTF8.GetString(plain, SHA256.HashSizeInBytes, plain.Length - SHA256.HashSizeInBytes));
    }

    private static Aes CreateAes()
    {
        if (_key == null || _iv == null)
            throw new InvalidOperationException("Security not properly initialized.");
        var aes = Aes.Create();
        aes.Key = _key;
        return aes;
    }
}
