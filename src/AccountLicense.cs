/// <summary>
/// Key is the licence key the user entered (the token's Code); null for the free licence.
/// </summary>
internal record AccountLicense(LicenseType Type, string Key);
