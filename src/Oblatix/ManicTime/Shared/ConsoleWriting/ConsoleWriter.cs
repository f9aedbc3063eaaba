namespace Oblatix.ManicTime.Shared.ConsoleWriting;

/// <summary>
/// Console lines meant for a supervising program: each one is written as one JSON object.
/// </summary>
public static class ConsoleWriter
{
    private static readonly IConsoleWriterOutput Output = new JsonSerializedConsoleWriterOutput();

    public static void Info(string text)
    {
        Output.Write(ConsoleWriterEntryType.Info, text, ConsoleLineEnding.NewLine);
    }
}
