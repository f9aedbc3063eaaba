/*
 * Holds a license key, seat quantity and name as a System.ComponentModel License whose Dispose
 * releases nothing.
 */
using System.ComponentModel;

internal class LicenseInfo(string licenseKey, int quantity, string licenseName) : License
{
    public override string LicenseKey { get; } = licenseKey;
    public string LicenseName { get; } = licenseName;
    public int Quantity { get; } = quantity;

    public override void Dispose()
    {
    }
}
