internal enum LicenseKind
{
    /// <summary>
    /// Zero, so a default token kind reads as Free.
    /// </summary>
    Free = 0,
    Licensed
}
