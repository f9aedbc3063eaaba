using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.ServerTagging;

public class ServerTagTimelineService
{
    public const string ServerTagSchemaName = "ServerTags";

    private readonly ITimelineService _timelineService;

    public ServerTagTimelineService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// The owner's timeline with the server tag schema, or null.
    /// </summary>
    public async Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines.FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == ServerTagSchemaName);
    }
}
