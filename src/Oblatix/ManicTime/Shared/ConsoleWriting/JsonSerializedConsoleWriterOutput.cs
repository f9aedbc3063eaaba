/*
 * Collects console text until a line ends, then writes all of it as a single JSON object holding
 * the entry type name and the text. Only error and info entries are kept; other types are dropped.
 * A lock guards the shared buffer, so each call's append and any flush happen as one step.
 */
using System.Text;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
    private readonly object _syncRoot = new();
    private readonly StringBuilder _continueOutputBuffer = new();


    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        // ReSharper disable once InconsistentlySynchronizedField
        lock (_syncRoot)
        {
            // Other entry types return before the buffer is touched, so they never join a pending
            // line.
            if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Info)
                return;

            _continueOutputBuffer.Append(entry);
            switch (lineEnding)
            {
                case ConsoleLineEnding.NewLine:
                    Console.WriteLine(JsonConvert.SerializeObject(new
                    {
                        EntryType = entryType.ToString(),
                        Entry = _continueOutputBuffer.ToString()
                    }));
                    // Clearing after each flush starts the next line empty. With None the text
                    // stays in the buffer and is prefixed to the next entry.
                    _continueOutputBuffer.Clear();
                    break;
                case ConsoleLineEnding.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
            }
        }
    }
}
