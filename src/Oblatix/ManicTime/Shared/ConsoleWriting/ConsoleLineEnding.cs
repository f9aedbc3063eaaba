namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>
/// Whether an entry is followed by a line break.
/// </summary>
public enum ConsoleLineEnding
{
    NewLine,
    None
}
