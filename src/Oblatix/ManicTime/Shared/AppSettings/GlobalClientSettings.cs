namespace Oblatix.ManicTime.Shared.AppSettings;

public class GlobalClientSettings
{
    /// <summary>
    /// Null when the JSON has no licensing part.
    /// </summary>
    public LicensingClientSettings Licensing { get; set; }
}
