/// <summary>
/// Checks a licence name and key; null when the key is refused.
/// </summary>
internal interface LicenseDataProvider
{
    LicenseDetails GetLicenseInfo(string serverLicense, string clientLicense);
}
