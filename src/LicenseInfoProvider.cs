/*
 * Checks a client license key against a server license and turns it into LicenseDetails with
 * expiry, seat count and a hash. The shared KeyLicenseProvider parses the client key after its
 * envelope is set from a fixed application string. LicenseKeyParts then splits the parsed license
 * name into an identifier, a day offset and an optional seat count. The key is rejected when its
 * identifier differs from one derived from the server license.
 */
using System;

using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

class LicenseInfoProvider : LicenseDataProvider
{
    private readonly KeyLicenseProvider was;
    private readonly GlobalAppSettings wat;
    private readonly string war = "ManicTime";

    public LicenseInfoProvider(KeyLicenseProvider licenseProvider, GlobalAppSettings globalAppSettings)
    {
        was = licenseProvider;
        wat = globalAppSettings;
    }

    public LicenseDetails GetLicenseInfo(string serverLicense, string clientLicense)
    {
        // Reads a DateOnly from a fresh settings snapshot; a license whose expiry falls before it
        // is flagged through the first LicenseDetails argument.
        var validUntilDateTime = wat.GetSnapshot(null, false).Get<DateOnly>(StringTable.xsp(36217));

        // This replaces KeyLicenseProvider's static envelope for every caller of that shared
        // singleton.
        var license = was.ApplyAndParseLicense(war, clientLicense);

        if (license == null)
            return null;

        var keyData = new LicenseKeyParts(license.LicenseName);

        //This prevents user from abusing one license 
        var isLicenseEqual = keyData.LicenseId == CryptoUtilities.BucketKey(serverLicense).PadLeft(3, (char)ValueTable.xsv(21));
        if (!isLicenseEqual)
            return null;

        return new LicenseDetails(keyData.ExpiryDate < validUntilDateTime, keyData.ExpiryDate, keyData.SeatCount, LicenseKeyHashGenerator.GenerateHash(clientLicense));
    }

    private class LicenseKeyParts
    {
        private const int LicenseKeyCodeLength = 3;

        private readonly string licenseKeyCode;
        private readonly DateOnly validUntilDate;
        private readonly int? numberOfClients;

        public string LicenseId { get { return this.licenseKeyCode; } }

        public DateOnly ExpiryDate { get { return this.validUntilDate; } }

        public int? SeatCount { get { return this.numberOfClients; } }

        public LicenseKeyParts(string key)
        {
            // The key needs at least six characters, otherwise Substring throws.
            this.licenseKeyCode = key.Substring(0, LicenseKeyCodeLength);
            this.validUntilDate = new DateOnly(2012, 1, 1).AddDays(GetNumberOfDaysFromKey(key.Substring(LicenseKeyCodeLength, LicenseKeyCodeLength)));

            // A seat count is only read when the key has length ValueTable.xsv(23); otherwise it
            // stays null.
            if (key.Length == ValueTable.xsv(23))
            {
                this.numberOfClients = GetNumberOfClients(key.Substring(ValueTable.xsv(24), ValueTable.xsv(19)));
            }
            else
            {
                this.numberOfClients = null;
            }
        }

        private static int GetNumberOfDaysFromKey(string key)
        {
            byte[] b = DigitCodec.DecodeToBytes(key);
            // Weights the three decoded values by 45; bytes 1,2,3 give 1*2025+2*45+3 = 2118 days
            // after the base date.
            return (b[0] * 45 * 45) + (b[1] * 45) + b[2];
        }

        private static int GetNumberOfClients(string key)
        {
            byte[] b = DigitCodec.DecodeToBytes(key);
            // Weights four decoded values by powers of 45, so at least four bytes must decode;
            // bytes 0,0,1,5 give 45+5 = 50 seats.
            return (b[0] * 45 * 45 * 45) + (b[1] * 45 * 45) + (b[2] * 45) + b[3];
        }
    }
}
