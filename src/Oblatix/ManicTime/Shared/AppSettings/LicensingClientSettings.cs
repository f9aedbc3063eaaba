namespace Oblatix.ManicTime.Shared.AppSettings;

public class LicensingClientSettings
{
    /// <summary>
    /// The license text as kept in the client settings; null when absent.
    /// </summary>
    public string License { get; set; }
}
