/*
 * Reads, writes, parses and deletes license keys kept as one-line .lic files, and plugs into the
 * .NET LicenseManager by overriding GetLicense. Key files sit in a directory from
 * CryptoUtilities.GetAssemblyDirectory and are named after a type's full name or a caller-given
 * file name. Parsing goes through __neac246d156cce3167223053c. A static ReportSettings envelope is
 * shared by all instances: ApplyKeyContext or CurrentEnvelope sets it, and the Apply* helpers set
 * it before parsing. DES encryption uses static key and IV fields, which are also shared with
 * EncryptEnvelope; EncryptEnvelope signs the envelope's PrimaryKey and SecondaryKey.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

partial class KeyLicenseProvider : LicenseProvider
{
    private readonly ILogger logger;
    private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// Static DES key read by EncryptToString, DecryptToBytes and EncryptEnvelope, so every
    /// instance uses the same key.
    /// </summary>
    private static byte[] desKey;
    /// <summary>
    /// Static IV used by EncryptToString and DecryptToBytes; EncryptEnvelope builds its own IV
    /// instead.
    /// </summary>
    private static byte[] desIV;

    public KeyLicenseProvider(ILoggerFactory loggerFactory)
    {
        this.logger = loggerFactory.CreateLogger("LicenseProvider");
    }

    /// <summary>
    /// Builds a new ReportSettings from path and makes it the shared current envelope, replacing
    /// any earlier one for every instance.
    /// </summary>
    public static void ApplyKeyContext(string path)
    {
        ReportSettings settings = new ReportSettings();
        settings.__n7251274eafa01bbf49e54d46(path);
        currentEnvelope = settings;
    }

    public static ReportSettings CurrentEnvelope 
    {
        get
        {
            return currentEnvelope;
        }
        set
        {
            currentEnvelope = value;
        }
    }

    /// <summary>
    /// Static, so one envelope is shared by all provider instances; while it is null,
    /// LogLicenseError falls back to LicensingMessages.DefaultSourceName.
    /// </summary>
    private static ReportSettings currentEnvelope;

    /// <summary>
    /// Validates config and treats a null plainText as empty. It derives an IV from Description and
    /// Priority with wan, then hands the UTF-8 bytes to waq for the result.
    /// </summary>
    public virtual string ComputeKeyCode(ReportSettings config, string plainText, int randomCharacterCount)
    {
        if (config == null)
            throw new ArgumentNullException("config");
        if (config.Description == null)
            throw new InvalidOperationException("The \"Initialization Vector\" is not specified in the config");
        if (plainText == null)
            plainText = "";
        
        var initializationVector = wan(config.Description, config.Priority);
        var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

        return waq(config, initializationVector, plainTextBytes, randomCharacterCount);
    }

    /// <summary>
    /// Parses in design-time mode with the flag set to true and returns whatever is left in the ref
    /// string, not the LicenseInfo.
    /// </summary>
    public virtual string ReadLicenseKey(string encryptedString)
    {
        string decryptedString = null;
        __neac246d156cce3167223053c(encryptedString, LicenseUsageMode.Designtime, true, ref decryptedString);
        return decryptedString;
    }

    public virtual void SaveLicenseForType(Type type, LicenseInfo l)
    {
        if (l == null)
            throw new ArgumentNullException("l");

        string filePath = GetLicenseFileNameForType(LicenseManager.CurrentContext, type);
        WriteLicenseFile(filePath, l.LicenseKey);
    }

    /// <summary>
    /// Writes the key to the type's .lic file only when it parses to a non-null license, so an
    /// unparsable key leaves any existing file as it was.
    /// </summary>
    public virtual LicenseInfo LoadLicenseForType(Type type, string licenseKey)
    {
        LicenseInfo license = ParseLicense(licenseKey);
        if (license != null) 
            SaveLicenseForType(type, license);
        return license;
    }

    public virtual void SaveLicenseForName(string filename, LicenseInfo l)
    {
        if (l == null)
            throw new ArgumentNullException("l");
        string folder = GetLicenseDirectory(LicenseManager.CurrentContext, null);
        var filePath = Path.Combine(folder, filename);
        WriteLicenseFile(filePath, l.LicenseKey);
    }

    /// <summary>
    /// Same flow as LoadLicenseForType, but saves under filename in the license directory.
    /// </summary>
    public virtual LicenseInfo LoadLicenseForName(string filename, string licenseKey)
    {
        LicenseInfo license = ParseLicense(licenseKey);
        if (license != null)
            SaveLicenseForName(filename, license);
        return license;
    }

    public virtual void DeleteLicenseForType(Type type)
    {
        string filePath = GetLicenseFileNameForType(LicenseManager.CurrentContext, type);
        CryptoUtilities.DeleteFile(filePath);
    }

    public virtual void DeleteLicenseForName(string filename)
    {
        string folder = GetLicenseDirectory(LicenseManager.CurrentContext, null);
        var filePath = Path.Combine(folder, filename);
        CryptoUtilities.DeleteFile(filePath);
    }

    public LicenseInfo ParseLicense(string licenseKey)
    {
        string error = null;
        // Uses the usage mode of LicenseManager.CurrentContext; the text returned through the ref
        // argument is discarded.
        return __neac246d156cce3167223053c(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref error);
    }

    public LicenseInfo ApplyAndParseLicense(string application, string licenseKey)
    {
        ApplyKeyContext(application);
        return ParseLicense(licenseKey);
    }

    public virtual LicenseInfo GetLicense(string filename)
    {
        string folder = GetLicenseDirectory(LicenseManager.CurrentContext, null);
        string filePath = Path.Combine(folder, filename);
        string key = ReadLicenseFile(filePath);
        return ParseLicense(key);
    }

    /// <summary>
    /// The second argument is used as a file name: GetLicense reads the first line of that file
    /// under the license directory and parses it.
    /// </summary>
    public LicenseInfo ApplyAndLoadLicense(string application, string licenseKey)
    {
        ApplyKeyContext(application);
        return GetLicense(licenseKey);
    }

    /// <summary>
    /// Run-time lookups first try the key saved in the LicenseContext. Design-time lookups fall
    /// back to the type's .lic file, and so do run-time ones whose saved key gives null or throws.
    /// </summary>
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
    {
        LicenseInfo license = null;
        if (context.UsageMode != LicenseUsageMode.Designtime)
        {
            // Any exception here is swallowed so that the file fallback below still runs.
            try
            {
                string key = context.GetSavedLicenseKey(type, null);
                license = __neac246d156cce3167223053c(key, context, type);
            }
            catch
            {
                //It's ok, we will try other way...
            }
        }

        if (license == null)
        {
            var filePath = GetLicenseFileNameForType(context, type);

            string key = ReadLicenseFile(filePath);
            license = __neac246d156cce3167223053c(key, context, type);
        }

        // With allowExceptions false, a missing or invalid key yields null instead of a
        // LicenseException.
        if (license == null && allowExceptions)
            throw new LicenseException(type, instance, "Invalid license key");
        return license;
    }

    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseInfo GetLicense(LicenseContext context, Assembly assembly, Type type)
    {
        // A null assembly yields no license rather than an exception.
        if (assembly == null)
            return null;

        string key = CryptoUtilities.LoadResourceValue(assembly, type);

        return __neac246d156cce3167223053c(key, context, type);
    }

    /// <summary>
    /// Encrypts with the shared static key and IV, then turns the ciphertext into text with
    /// CryptoUtilities.Encode; DecryptToBytes reverses this and needs the same format.
    /// </summary>
    protected internal virtual string EncryptToString(byte[] plainText, EncodingFormat config)
    {
        var des = DES.Create();
        des.Key = desKey;
        des.IV = desIV;
        byte[] result = des.CreateEncryptor().TransformFinalBlock(plainText, 0, plainText.Length);
        return CryptoUtilities.Encode(result, config);
    }

    protected internal virtual byte[] DecryptToBytes(string cipherText, EncodingFormat config)
    {
        var decodedString = CryptoUtilities.Decode(cipherText, config);
        var des = DES.Create();
        des.Key = desKey;
        des.IV = desIV;
        var result = des.CreateDecryptor().TransformFinalBlock(decodedString, 0, decodedString.Length);
        return result;
    }

    /// <summary>
    /// Only an array of exactly 7 bytes is copied into a new zero-filled array of length
    /// CryptoUtilities.PassThrough(8); e.g. [a..g] becomes [a..g,0]. Any other length comes back as
    /// the same instance.
    /// </summary>
    private static byte[] PadToBlockSize(byte[] s)
    {
        if (s.Length == 7)
        {
            byte[] v = new byte[CryptoUtilities.PassThrough(8)];
            Array.Copy(s, 0, v, 0, s.Length);
            return v;
        }
        return s;
    }

    /// <summary>
    /// Derives source bytes from Description and Priority and encrypts them with the shared key. It
    /// keeps the first Priority bytes of the ciphertext and signs both that prefix and the source
    /// with config.SigningProvider.
    /// </summary>
    internal static void EncryptEnvelope(ReportSettings config)
    {
        byte[] source = PadToBlockSize(wan(config.Description, config.Priority));

        byte[] initializationVector = new byte[CryptoUtilities.PassThrough(8)];
        // The IV is the first 7 source bytes followed by zeros, so source must hold at least 7
        // bytes or Array.Copy throws.
        Array.Copy(source, 0, initializationVector, 0, 7);
        var desMethods = DES.Create();
        desMethods.Key = desKey;
        desMethods.IV = initializationVector;
        byte[] encrypedDataByte = desMethods.CreateEncryptor().TransformFinalBlock(source, 0, source.Length);

        byte[] dataToEncryptByte = new byte[CryptoUtilities.PassThrough(config.Priority)];
        // Priority must not exceed the ciphertext length: under DES's default PKCS7 padding an
        // 8-byte source encrypts to 16 bytes, and Priority 7 keeps 7 of them, which PadToBlockSize
        // then widens.
        Array.Copy(encrypedDataByte, 0, dataToEncryptByte, 0, config.Priority);
        dataToEncryptByte = PadToBlockSize(dataToEncryptByte);

        config.SecondaryKey = CryptoUtilities.SignData(config.SigningProvider, dataToEncryptByte);
        config.PrimaryKey = CryptoUtilities.SignData(config.SigningProvider, source);
    }

    /// <summary>
    /// licenseKey holds the file path here. Only the first line is returned, and a file that does
    /// not exist gives null.
    /// </summary>
    protected virtual string ReadLicenseFile(string licenseKey)
    {
        string result = null;
        try
        {
            if (File.Exists(licenseKey))
            {
                var stream = new FileStream(licenseKey, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader reader;
                using (reader = new StreamReader(stream))
                {
                    result = reader.ReadLine();
                    reader.Close();
                }
            }
        }
        catch (Exception e)
        {
            // When CryptoUtilities.RethrowErrors is false the exception propagates; when it is
            // true the error is logged and null is returned.
            if (!CryptoUtilities.RethrowErrors) throw;
                                    
            string txt = string.Format(LicensingMessages.ReadErrorFormat, e.Message, licenseKey);
            LogLicenseError(LicensingMessages.ReadErrorSource, txt);

        }
        return result;
    }

    /// <summary>
    /// Creates any missing directory, then overwrites the file with the key followed by a newline.
    /// </summary>
    protected virtual void WriteLicenseFile(string filePath, string licenseKey)
    {
        try
        {
            var folderPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
            StreamWriter sr;
            using (sr = new StreamWriter(stream))
            {
                sr.WriteLine(licenseKey);
                sr.Close();
            }
        }
        catch (Exception e)
        {
            // Same rule as ReadLicenseFile: the exception propagates unless RethrowErrors is true,
            // in which case it is only logged.
            if (!CryptoUtilities.RethrowErrors) throw;
                                    
            string txt = string.Format(LicensingMessages.WriteErrorFormat, e.Message, filePath);
            LogLicenseError(LicensingMessages.WriteErrorSource, txt);
        }
    }

    protected virtual string GetLicenseDirectory(LicenseContext context, Type type)
    {
        return CryptoUtilities.GetAssemblyDirectory(context, type);
    }

    protected virtual string GetLicenseFileNameForType(LicenseContext context, Type type)
    {
        string folderPath = GetLicenseDirectory(context, type);
        // Joins with a backslash; e.g. folder C:\Lic and type Sample.Widget give
        // C:\Lic\Sample.Widget.lic. type must not be null.
        return string.Format("{0}\\{1}.lic", folderPath, type.FullName);
    }

    protected virtual void LogLicenseError(string message, string description)
    {
        // message is a format string whose {0} receives the envelope Title, or the default source
        // name when no envelope is set.
        string applicationName = currentEnvelope == null ? LicensingMessages.DefaultSourceName : currentEnvelope.Title;
        CryptoUtilities.WriteTrace(string.Format(message, applicationName), description);
    }

}
