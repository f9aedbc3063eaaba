/// <summary>
/// Hex is the default: non-Base32 text is dashed hex.
/// </summary>
internal enum EncodingFormat
{
    Hex = 0,
    Base32 = 1
}
