/*
 * Represents a license as either free or licensed with a key and code, and converts it to and from
 * stored text. Free tokens use a fixed marker, while licensed tokens join the key and code with a
 * newline.
 */
using System;

internal record LicenseToken(LicenseKind Kind, string Key, string Code)
{
    private const string Separator = "\n";
    private const string FreeMarker = "free";

    public static readonly LicenseToken Empty = new LicenseToken(LicenseKind.Free, null, null);

    /// <summary>
    /// Redeclaring the positional properties trims whitespace, so padded input still matches; null
    /// stays null.
    /// </summary>
    public string Key { get; } = Key?.Trim();

    public string Code { get; } = Code?.Trim();

    public static LicenseToken Create(string key, string code)
    {
        return new LicenseToken(LicenseKind.Licensed, key, code);
    }

    /// <summary>
    /// Free tokens format to the free marker; licensed tokens missing a key or code format to empty text.
    /// </summary>
    public string Format()
    {
        if (Kind == LicenseKind.Free)
        {
            return FreeMarker;
        }

        if (Kind == LicenseKind.Licensed && !string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(Code))
        {
            return Key + Separator + Code;
        }

        return string.Empty;
    }

    public static LicenseToken Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text == FreeMarker)
        {
            return new LicenseToken(LicenseKind.Free, null, null);
        }

        // For example, "K1 \n C2" splits into "K1 " and " C2", which are stored trimmed as K1 and
        // C2; any parts after the second are ignored.
        var parts = text.Split(Separator, StringSplitOptions.None);
        return new LicenseToken(LicenseKind.Licensed, parts[0], parts[1]);
    }
}
