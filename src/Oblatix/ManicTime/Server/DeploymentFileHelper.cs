using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class DeploymentFileHelper
{
    /// <summary>
    /// The licence text (LicenseToken format) that came with the deployment; null when none did.
    /// </summary>
    public static string License { get; set; }

    /// <summary>
    /// Fills in the deployment's licence when none was entered; a null licensing part stays null.
    /// </summary>
    public static void ApplyDeploymentLicense(LicensingClientSettings licensing)
    {
        if (licensing != null && string.IsNullOrWhiteSpace(licensing.License))
        {
            licensing.License = License;
        }
    }
}
