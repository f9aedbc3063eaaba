/// <summary>
/// The licence in force: its token, its details and what follows from them.
/// </summary>
internal class AccountSettings
{
    /// <summary>
    /// The free (trial) licence: no key, no end date and no seat count.
    /// </summary>
    public static readonly AccountSettings Free = new AccountSettings(LicenseToken.Empty, new LicenseDetails(false, null, null, null));

    public AccountSettings(LicenseToken token, LicenseDetails details)
    {
        Token = token;
        Details = details;
        // IsActive is set when the key's end date falls before the required date, which
        // LicenseController also reports as expired.
        Status = new AccountStatus(details.IsActive);
        License = token.Kind == LicenseKind.Free
            ? new AccountLicense(LicenseType.None, null)
            : new AccountLicense(LicenseType.Licensed, token.Code);
        Limits = new AccountLimits(details.Seats);
    }

    public LicenseToken Token { get; }

    public LicenseDetails Details { get; }

    public AccountStatus Status { get; }

    public AccountLicense License { get; }

    public AccountLimits Limits { get; }
}
