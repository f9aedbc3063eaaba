using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Loads the fixed keys and IVs for both ciphers. InitializeKey and InitializeIv must both run
/// before any Encrypt, Decrypt, Write or Read.
/// </summary>
internal static class CryptoBootstrap
{
    internal static void InitializeKey()
    {
        TripleDesCipher.SetKey(Convert.FromHexString("7D3849BF94B946CA211CA577FAFB4A933D3849BF94B946CA"));
        CipherSetup.SetKey(Convert.FromBase64String("4tPjYQ9KZv3ixtN5P3/f3lx0GzZxm8cLf/k62k+v5/w="));
    }

    internal static void InitializeIv()
    {
        TripleDesCipher.SetIv(Convert.FromHexString("CE3DB69D5AA160E2"));
        CipherSetup.SetIv(Convert.FromBase64String("H4ZxZ7M0y1CplQEyEBqNYg=="));
    }
}

/// <summary>
/// Key and IV are held as delegates. Encrypt and Decrypt throw until both setters have run.
/// </summary>
internal static class TripleDesCipher
{
    private static Func<byte[]>? GetEncryptionKey;

    private static Func<byte[]>? GetInitializationVector;

    internal static void SetKey(byte[] key)
    {
        GetEncryptionKey = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        GetInitializationVector = () => iv;
    }

    /// <summary>
    /// Takes UTF-8 text and returns Base64. Decrypt reverses both steps.
    /// </summary>
    internal static string Encrypt(string data)
    {
        EnsureEncryptionKeyInitialized();
        using var tripleDES = TripleDES.Create();
        using var encryptor = tripleDES.CreateEncryptor(GetEncryptionKey!(), GetInitializationVector!());
        byte[] encryptedBytes;
        {
            var encryptedData = Encoding.UTF8.GetBytes(data);
            encryptedBytes = encryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
        }
        return Convert.ToBase64String(encryptedBytes);
    }

    internal static string Decrypt(string encryptedData)
    {
        EnsureEncryptionKeyInitialized();
        using var tripleDES = TripleDES.Create();
        using var decryptor = tripleDES.CreateDecryptor(GetEncryptionKey!(), GetInitializationVector!());
        byte[] decryptedData;
        // A malformed Base64 string throws FormatException before any decryption starts.
        var data = Convert.FromBase64String(encryptedData);
        {
            decryptedData = decryptor.TransformFinalBlock(data, 0, data.Length);
        }
        return Encoding.UTF8.GetString(decryptedData);
    }

    private static void EnsureEncryptionKeyInitialized()
    {
        if (GetEncryptionKey == null || GetInitializationVector == null)
            throw new InvalidOperationException("Security not properly initialized.");
    }
}
