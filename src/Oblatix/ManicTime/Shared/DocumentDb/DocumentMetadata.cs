namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentMetadata
{
    public string Collection { get; init; }

    public string Id { get; init; }

    /// <summary>
    /// UTC time of the document's last save.
    /// </summary>
    public DateTime UpdatedUtcTime { get; init; }
}
