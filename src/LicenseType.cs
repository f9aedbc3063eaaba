internal enum LicenseType
{
    /// <summary>
    /// Zero, so a default licence type reads as None.
    /// </summary>
    None = 0,
    Licensed
}
