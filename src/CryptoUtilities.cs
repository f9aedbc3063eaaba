/*
 * Provides the encoding, key-handling and encryption helpers for a licensing component. RSA keys
 * are written to and read from XML as Base64 elements, and byte arrays are turned into readable
 * text as grouped Base32 or dashed hex. An RSA provider from CreateRsaProvider signs data and
 * seals a symmetric session key. That session key then encrypts a dictionary or string payload.
 * Two static switches steer behaviour across calls: SkipCspProvider decides how CreateRsaProvider
 * builds its provider, and RethrowErrors decides how DeleteFile handles failures. The remaining
 * helpers cover embedded license resources, assembly folders, trace output and small hashes.
 */
using System;
using System.Security.Cryptography;
using System.Xml;
using System.IO;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;

using System.ComponentModel.Design;
using System.Runtime.Serialization;

#pragma warning disable 1591, 1801

internal static class CryptoUtilities
{
    public static bool RethrowErrors { get; set; } = true;
    public static bool SkipCspProvider { get; set; } = false;

    /// <summary>
    /// The 32 symbols give each character exactly 5 bits: ToBase32 indexes this string with a 5-bit
    /// value and FromBase32 maps characters back with IndexOf.
    /// </summary>
    private const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// The Base64 readers strip every character not in this set, so whitespace and line breaks
    /// inside an element are dropped before decoding; '=' is kept because padding is part of valid
    /// Base64.
    /// </summary>
    private const string Base64Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";

    /// <summary>
    /// Maps a string to one of 16 text buckets "0" to "15"; a null string falls into bucket "0".
    /// The remainder can be negative, so Abs folds it: a hash of -37 gives -37 % 16 = -5, then 5,
    /// then "5".
    /// </summary>
    public static string BucketKey(string ld)
    {
        int hash = ld == null ? 0 : Hash(ld);
        hash = Math.Abs(hash % 16);
        return hash.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps only the characters found in keptCharacters and preserves their order; a null value
    /// returns null, and a value with no kept characters returns an empty string.
    /// </summary>
    public static string StripCharacters(string value, string keptCharacters)
    {
        if (value == null)
            return null;
        var filtratedValue = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (keptCharacters.IndexOf(ch) >= 0)
                filtratedValue.Append(ch);
        }
        return filtratedValue.ToString();
    }

    /// <summary>
    /// Reads the current element's text whatever its name, so ReadRsaKey can switch on the name
    /// first; ReadNamedBase64Element also requires the name to match.
    /// </summary>
    public static byte[] ReadBase64Element(XmlReader xrl)
    {
        string value = xrl.ReadElementString();
        return Convert.FromBase64String(StripCharacters(value, Base64Alphabet));
    }

    public static byte[] ReadNamedBase64Element(XmlReader xrl, string name)
    {
        string value = xrl.ReadElementString(name);
        return Convert.FromBase64String(StripCharacters(value, Base64Alphabet));
    }

    public static void WriteBase64Element(XmlWriter xwr, string name, byte[] value)
    {
        xwr.WriteElementString(name, Convert.ToBase64String(value));
    }

    /// <summary>
    /// When verbose is true the private CRT parts and D are exported and written; otherwise only
    /// Modulus and Exponent go out, and ReadRsaKey can restore either form.
    /// </summary>
    public static void WriteRsaKey(RSACryptoServiceProvider rsa, XmlWriter xwr, string root, bool verbose)
    {
        var parameters = rsa.ExportParameters(verbose);
        xwr.WriteStartElement(root);
        WriteBase64Element(xwr, "Modulus", parameters.Modulus);
        WriteBase64Element(xwr, "Exponent", parameters.Exponent);
        if (verbose)
        {
            WriteBase64Element(xwr, "P", parameters.P);
            WriteBase64Element(xwr, "Q", parameters.Q);
            WriteBase64Element(xwr, "DP", parameters.DP);
            WriteBase64Element(xwr, "DQ", parameters.DQ);
            WriteBase64Element(xwr, "InverseQ", parameters.InverseQ);
            WriteBase64Element(xwr, "D", parameters.D);
        }
        xwr.WriteEndElement();
    }

    /// <summary>
    /// Child elements may come in any order and any subset; fields with no element stay null, so a
    /// public-only key imports as public-only. Any unrecognised element name aborts the import
    /// before ImportParameters runs.
    /// </summary>
    public static void ReadRsaKey(RSACryptoServiceProvider rsa, XmlReader xrl, string root)
    {
        var parameters = new RSAParameters();
        xrl.ReadStartElement(root);
        for (; xrl.IsStartElement();)
            switch (xrl.Name)
            {
                case "Modulus":
                    parameters.Modulus = ReadBase64Element(xrl);
                    break;
                case "Exponent":
                    parameters.Exponent = ReadBase64Element(xrl);
                    break;
                case "P":
                    parameters.P = ReadBase64Element(xrl);
                    break;
                case "Q":
                    parameters.Q = ReadBase64Element(xrl);
                    break;
                case "DP":
                    parameters.DP = ReadBase64Element(xrl);
                    break;
                case "DQ":
                    parameters.DQ = ReadBase64Element(xrl);
                    break;
                case "InverseQ":
                    parameters.InverseQ = ReadBase64Element(xrl);
                    break;
                case "D":
                    parameters.D = ReadBase64Element(xrl);
                    break;
                default:
                    throw new InvalidOperationException($"L_unknownKey ({xrl.Name})");
            }
        xrl.ReadEndElement();
        rsa.ImportParameters(parameters);
    }

    /// <summary>
    /// Writes two uppercase hex digits per byte and a dash before every byte at an even index after
    /// the first: {0x01,0xAB,0x02} gives "01AB-02".
    /// </summary>
    public static string ToDashedHex(byte[] data)
    {
        var output = new StringBuilder();
        for (var i = 0; i < data.Length; i++)
        {
            if (i > 0)
                if (i % 2 == 0)
                    output.Append("-");
            output.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
        }
        return output.ToString();
    }

    public static byte[] FromDashedHex(String source)
    {
        // Only uppercase hex digits survive this filter, so dashes are removed along with
        // lowercase digits. "01AB-02" becomes "01AB02", and a null source or an odd digit count is
        // rejected.
        source = StripCharacters(source, "0123456789ABCDEF");
        if (source == null || source.Length % 2 != 0)
            throw new FormatException("L_invalidHexString");
        var result = new byte[PassThrough(source.Length / 2)];
        for (int output = 0, input = 0; input < source.Length; input += 2, output++)
        {
            string chunk = source.Substring(input, 2);
            result[output] = byte.Parse(chunk, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        return result;
    }

    /// <summary>
    /// Packs 5 bits per character, starting from the least significant bits of each byte. Here
    /// restlen minus 5 is the bit offset within data[idx], and a 5-bit group that crosses a byte
    /// boundary takes its top bits from the next byte. For the single byte 0xFF, the low 5 bits
    /// give 31 ('Z'), then the top 3 bits give 7 ('9'), so the result is "Z9".
    /// </summary>
    public static string ToBase32(byte[] data)
    {
        int idx = 0;
        int restlen = 5;
        var outp = new StringBuilder();
        while (idx < data.Length)
        {
            byte rest;
            if (restlen > 8)
            {
                rest = (byte)(data[idx++] >> (restlen - 5));
                if (idx != data.Length)
                    rest = (byte)((byte)(data[idx] << (16 - restlen)) >> 3 | rest);
                restlen -= 3;
            }
            else if (restlen == 8)
            {
                rest = (byte)(data[idx++] >> 3);
                restlen -= 3;
            }
            else
            {
                rest = (byte)((byte)(data[idx] << (8 - restlen)) >> 3);
                restlen += 5;
            }
            outp.Append(Base32Alphabet[rest]);
            // A dash follows every fourth character, so output reads in groups of four such as
            // "ABCD-EFGH".
            int nextLength = outp.Length + 1;
            if (nextLength > 0 && nextLength % 5 == 0)
                outp.Append('-');
        }
        // A dash added after the final group is removed, so the text never ends with a separator.
        if (outp.Length > 0 && outp[outp.Length - 1] == '-')
            outp.Remove(outp.Length - 1, 1);
        return outp.ToString();
    }

    /// <summary>
    /// Reverses ToBase32. Input is uppercased and filtered, so dashes and case do not matter, and
    /// the output length is the number of characters times 5 divided by 8. "Z9" gives 10 / 8 = 1
    /// byte, equal to 31 | 7 &lt;&lt; 5 = 255.
    /// </summary>
    public static byte[] FromBase32(string data)
    {
        data = data.ToUpper();
        data = StripCharacters(data, Base32Alphabet);
        byte[] outp = new byte[data.Length * 5 / 8];
        if (data.Length < 3)
        {
            outp[0] = (byte)(Base32Alphabet.IndexOf(data[0]) | Base32Alphabet.IndexOf(data[1]) << 5);
            return outp;
        }
        // The buffer holds pending bits, least significant first. Each output byte takes the low 8
        // bits, then more 5-bit characters are shifted in above the remaining bits until at least
        // 8 are pending or the input runs out.
        int buffer = Base32Alphabet.IndexOf(data[0]) | Base32Alphabet.IndexOf(data[1]) << 5;
        int bits = 10;
        int position = 2;
        for (int i = 0; i < outp.Length; i++)
        {
            outp[i] = (byte)buffer;
            buffer = buffer >> 8;
            bits -= 8;
            for (; bits < 8 && position < data.Length; bits += 5)
                buffer = buffer | Base32Alphabet.IndexOf(data[position++]) << bits;
        }
        return outp;
    }

    /// <summary>
    /// Any format other than Base32 uses dashed hex, and Decode makes the same choice, so both
    /// sides must pass the same format.
    /// </summary>
    public static string Encode(byte[] data, EncodingFormat formatType)
    {
        return formatType == EncodingFormat.Base32 ? ToBase32(data) : ToDashedHex(data);
    }

    public static byte[] Decode(string data, EncodingFormat formatType)
    {
        return formatType == EncodingFormat.Base32 ? FromBase32(data) : FromDashedHex(data);
    }

    /// <summary>
    /// Unless SkipCspProvider is set, a 1024-bit key from the default provider is tried and any
    /// failure there is swallowed. The fallback uses the machine key store and exists only on
    /// Windows; elsewhere the method throws.
    /// </summary>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsa = null;
        if (!SkipCspProvider)
        {
            try
            {
                rsa = new RSACryptoServiceProvider(1024);
            }
            catch
            {
            }
        }
        if (rsa == null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new InvalidOperationException("L_primaryCSPisNotAvailableAndALicenseIsNotPossibleFallbackCSPisNotWorkingOnNetCore3_0AndAbove");
            var parameters = new CspParameters();
            parameters.Flags = CspProviderFlags.UseMachineKeyStore;
            rsa = new RSACryptoServiceProvider(1024, parameters);
        }
        return rsa;
    }

    /// <summary>
    /// Hashes with SHA-1 and signs that hash; VerifyData repeats the same hash, so both sides must
    /// hash identical bytes.
    /// </summary>
    public static byte[] SignData(RSACryptoServiceProvider rsa, byte[] data)
    {
        var sha1 = SHA1.Create();
        var hashedData = sha1.ComputeHash(data);
        return rsa.SignHash(hashedData, null);
    }

    public static bool VerifyData(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        var sha1 = SHA1.Create();
        var hashedData = sha1.ComputeHash(data);
        return rsa.VerifyHash(hashedData, null, signature);
    }

    /// <summary>
    /// Output layout before Base64: a 4-byte length, then the RSA-encrypted key, then a 4-byte
    /// length, then the RSA-encrypted IV. Lengths use BitConverter's machine byte order, and false
    /// selects PKCS#1 v1.5 padding rather than OAEP.
    /// </summary>
    public static string SealSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm sessionKey)
    {
        var stream = new MemoryStream();
        var encryptedSessionKey = rsa.Encrypt(sessionKey.Key, false);
        var encryptedSessionIV = rsa.Encrypt(sessionKey.IV, false);
        var kl = encryptedSessionKey.Length;
        stream.Write(BitConverter.GetBytes(kl), 0, 4);
        stream.Write(encryptedSessionKey, 0, encryptedSessionKey.Length);
        var il = encryptedSessionIV.Length;
        stream.Write(BitConverter.GetBytes(il), 0, 4);
        stream.Write(encryptedSessionIV, 0, encryptedSessionIV.Length);
        stream.Flush();
        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Reads the layout written by SealSymmetricKey in the same order and with the same padding
    /// mode, then sets the decrypted Key and IV directly on sessionKey.
    /// </summary>
    public static void OpenSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm sessionKey, string data)
    {
        var buf = Convert.FromBase64String(data);
        var stream = new MemoryStream(buf);
        var lengthBuffer = new byte[4];
        stream.Read(lengthBuffer, 0, 4);
        var keyln = BitConverter.ToInt32(lengthBuffer, 0);
        var encryptedSessionKey = new byte[keyln];
        stream.Read(encryptedSessionKey, 0, keyln);
        stream.Read(lengthBuffer, 0, 4);
        var ivln = BitConverter.ToInt32(lengthBuffer, 0);
        var encryptedSessionIV = new byte[ivln];
        stream.Read(encryptedSessionIV, 0, encryptedSessionIV.Length);
        sessionKey.Key = rsa.Decrypt(encryptedSessionKey, false);
        sessionKey.IV = rsa.Decrypt(encryptedSessionIV, false);
        return;
    }

    /// <summary>
    /// Builds XML of the form &lt;Parameters&gt;&lt;key&gt;value&lt;/key&gt;...&lt;/Parameters&gt;.
    /// Each key and value is written through ToString, so each key must form a valid XML element
    /// name.
    /// </summary>
    public static byte[] EncryptDictionary(SymmetricAlgorithm sessionKey, Hashtable parameters)
    {
        var stream = new MemoryStream();
        var cryptoStream = new CryptoStream(stream, sessionKey.CreateEncryptor(), CryptoStreamMode.Write);
        var xrl = new XmlTextWriter(cryptoStream, Encoding.UTF8);
        xrl.WriteStartElement("Parameters");
        foreach (DictionaryEntry d in parameters)
            xrl.WriteElementString(d.Key.ToString(), d.Value.ToString());
        xrl.WriteEndElement();
        // Closing the writer and then the crypto stream flushes the final padded block into the
        // memory stream; reading the array before these closes would lose the tail.
        xrl.Close();
        cryptoStream.Close();
        stream.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Reads back the XML written by EncryptDictionary, with the same Key and IV needed on
    /// sessionKey. Every value comes back as a string, and when an element name repeats the last
    /// one wins.
    /// </summary>
    public static Hashtable DecryptDictionary(SymmetricAlgorithm sessionKey, byte[] data)
    {
        var parameters = new Hashtable();
        using (var stream = new MemoryStream(data))
        using (var cryptoStream = new CryptoStream(stream, sessionKey.CreateDecryptor(), CryptoStreamMode.Read))
        using (var xrl = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
        {
            xrl.ReadStartElement("Parameters");
            for (; xrl.IsStartElement();)
                parameters[xrl.Name] = xrl.ReadElementString();
            xrl.ReadEndElement();
        }
        return parameters;
    }

    /// <summary>
    /// Encrypts in one call using the algorithm's current Key, IV and padding. DecryptString
    /// reverses it only with the same settings, and both use UTF-8.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm sessionKey, string data)
    {
        var source = Encoding.UTF8.GetBytes((string)data);
        return sessionKey.CreateEncryptor().TransformFinalBlock(source, 0, source.Length);
    }

    public static string DecryptString(SymmetricAlgorithm sessionKey, byte[] data)
    {
        var result = sessionKey.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        return Encoding.UTF8.GetString(result);
    }

    /// <summary>
    /// Looks for an embedded resource named after the assembly plus ".licenses", then plus
    /// ".licenses.resources". It expects an object array whose second item is a Hashtable, and
    /// returns the string value of the first entry whose trimmed key starts with the type's full
    /// name, or null. Hashtable order is not fixed, so when several keys match, the one returned is
    /// not defined.
    /// </summary>
    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string LoadResourceValue(Assembly asm, Type cls)
    {
        string content = null;

        string mn = asm.GetName().Name;
        string rn = mn + ".licenses";
        Stream st = asm.GetManifestResourceStream(rn);
        if (st == null)
        {
            rn = mn + ".licenses.resources";
            st = asm.GetManifestResourceStream(rn);
        }
        if (st != null)
        {
            IFormatter formatter = new BinaryFormatter();
            object obj = formatter.Deserialize(st);
            if (obj is object[] arr)
            {
                if (arr[1] is Hashtable resources)
                {
                    foreach (DictionaryEntry de in resources)
                    {
                        if (de.Key is string key)
                        {
                            key = key.Trim();
                            if (key.IndexOf(cls.FullName) == 0)
                            {
                                content = de.Value as string;
                                break;
                            }
                        }
                    }
                }
            }
            st.Close();
        }
        return content;
    }

    #region InlineConstrains

    internal static void DeleteFile(string fileName)
    {
        try
        {
            if (File.Exists(fileName))
                File.Delete(fileName);
        }
        catch (Exception ex)
        {
            if (!RethrowErrors)
                throw;
            // The trace message is built from the exception text and the file name.
            var msg = string.Format(LicensingMessages.ReservedText, ex.Message, fileName);
            WriteTrace(LicensingMessages.ReservedLabel, msg);
        }
    }

    /// <summary>
    /// Writes only when the process is not user-interactive, so desktop sessions produce no trace
    /// lines.
    /// </summary>
    internal static void WriteTrace(string category, string message)
    {
        if (!Environment.UserInteractive)
            Trace.WriteLine($"{category}: {message}");
    }

    /// <summary>
    /// Prefers the path reported by a design-time type resolver from the license context. Otherwise
    /// it uses the type's assembly location, or the application base directory when no type is
    /// given.
    /// </summary>
    internal static string GetAssemblyDirectory(LicenseContext context, Type type)
    {
        string mydir = null;
        if (context != null && type != null)
        {
            var resolver = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
            if (resolver != null)
            {
                mydir = resolver.GetPathOfAssembly(type.Assembly.GetName());
                mydir = Path.GetDirectoryName(mydir);
            }
        }
        if (mydir == null)
        {
            if (type == null)
                mydir = AppDomain.CurrentDomain.BaseDirectory;
            else
                mydir = Path.GetDirectoryName(type.Assembly.Location);
        }
        return mydir;
    }

    internal static int PassThrough(int x)
    {
        return x;
    }

    /// <summary>
    /// A shared reference, including two nulls, counts as equal; otherwise the comparison stops at
    /// the first differing byte.
    /// </summary>
    internal static bool ArraysEqual(byte[] x, byte[] y)
    {
        if (x == y)
            return true;
        if (x == null || y == null)
            return false;
        if (x.Length != y.Length)
            return false;
        for (var i = 0; i < x.Length; i++)
            if (x[i] != y[i])
                return false;
        return true;
    }

    #endregion InlineConstrains

    #region PrivateHash

    /// <summary>
    /// Uses the same multiply-by-33-and-xor fold as Hash, applied to bytes, then reduces the result
    /// modulo 10.
    /// </summary>
    internal static ushort ComputeChecksum(byte[] data)
    {
        int r = 77777841;
        for (var i = 0; i < data.Length; i++)
        {
            var b = data[i];
            r = (r << 5) + r ^ b;
        }
        r = r % 10;
        return (ushort)r;
    }

    #endregion PrivateHash

    #region PrivateLines

    /// <summary>
    /// Each step computes ((r &lt;&lt; 5) + r), which is r times 33, and xors in the character
    /// code. Addition binds tighter than xor, so the xor is applied last.
    /// </summary>
    private static int Hash(string data)
    {
        int r = 77777841;
        for (var i = 0; i < data.Length; i++)
        {
            int ch = data[i];
            r = (r << 5) + r ^ ch;
        }
        return r;
    }

    #endregion PrivateLines
}

#pragma warning restore 1591, 1801
