/*
 * Hashes a license key's UTF-8 bytes with MD5 and returns the 16-byte digest as 24 Base64
 * characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    public static string GenerateHash(string licenseKey)
    {
        return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
