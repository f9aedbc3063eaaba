/*
 * Response for the license page: for a trial only LicenseType and Quantity are set, and
 * LicenseKeyHash carries the license description.
 */
using System.ComponentModel.DataAnnotations;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseViewModel
{
    public string LicenseType { get; set; }
    public string LicenseName { get; set; }
    public string LicenseKey { get; set; }
    public DateTime? FreeUpgradeExpirationDate { get; set; }
    public int? Quantity { get; set; }
    public string LicenseKeyHash { get; set; }
}
