namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>
/// The type each console entry is written with.
/// </summary>
public enum ConsoleWriterEntryType
{
    Info,
    Error
}
