/*
 * Carries the outcome of a license check back to the admin UI, either an error code string or, on
 * success, a null error with the free-upgrade date and seat count.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult(
    string errorMessage, 
    DateTime? freeUpgradeExpirationDate,
    int? quantity)
{
    public string ErrorMessage { get; } = errorMessage;
    public DateTime? FreeUpgradeExpirationDate { get; } = freeUpgradeExpirationDate;
    public int? Quantity { get; } = quantity;

    /// <summary>
    /// Shared result with every field null, returned when the caller lacks admin rights.
    /// </summary>
    public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
    public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
    public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);
}
