/*
 * Works out the current account licensing state by reading the global client settings, parsing the
 * stored license text into a token and, for licensed tokens only, looking up details by key and
 * code. Free tokens return the free account without any lookup. Blank license text or a failed
 * lookup returns null.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly LicenseDataProvider _licenseDataProvider;

    public LicenseService(GlobalAppSettings globalAppSettings, LicenseDataProvider licenseDataProvider)
    {
        _globalAppSettings = globalAppSettings;
        _licenseDataProvider = licenseDataProvider;
    }

    public AccountSettings GetLicenseStatus()
    {
        var clientSettings = _globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        var licensing = clientSettings?.Licensing;
        DeploymentFileHelper.ApplyDeploymentLicense(licensing);

        var token = LicenseToken.Parse(licensing?.License);
        if (token == null)
        {
            return null;
        }

        if (token.Kind == LicenseKind.Free)
        {
            return AccountSettings.Free;
        }

        // The key and code passed here are already trimmed by the token.
        var details = _licenseDataProvider.GetLicenseInfo(token.Key, token.Code);
        if (details == null)
        {
            return null;
        }

        return new AccountSettings(token, details);
    }
}
