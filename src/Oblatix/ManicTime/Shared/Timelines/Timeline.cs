namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline of UserId, owned by OwnerId; SchemaName tells what kind of timeline it is.
/// </summary>
public class Timeline
{
    public string TimelineKey { get; set; }
    public string SchemaName { get; set; }
    public int OwnerId { get; set; }
    public int UserId { get; set; }
    public List<string> Tags { get; set; } = new();
}
