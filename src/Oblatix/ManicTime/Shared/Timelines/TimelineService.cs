using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Timelines in the document store, each under its TimelineKey.
/// </summary>
public class TimelineService : ITimelineService
{
    private const string Collection = "timelines";

    private readonly DocumentDatabase _documentDatabase;
    private readonly ILogger<TimelineService> _logger;

    public TimelineService(DocumentDatabase documentDatabase, ILogger<TimelineService> logger)
    {
        _documentDatabase = documentDatabase;
        _logger = logger;
    }

    public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        return _documentDatabase.GetAsync<Timeline>(Collection, timelineKey, cancellationToken);
    }

    public async Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        return await _documentDatabase.GetAllAsync<Timeline>(Collection, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Timeline[]> GetTimelinesAsync(GetTimelinesOptions options, CancellationToken cancellationToken)
    {
        return (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).ToArray();
    }

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        return _documentDatabase.SaveAsync(Collection, timeline.TimelineKey, timeline, cancellationToken);
    }

    /// <summary>
    /// Deleting an unknown timeline does nothing; a deletion is logged with its reason.
    /// </summary>
    public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment = null, CancellationToken cancellationToken = default)
    {
        if (await _documentDatabase.DeleteAsync(Collection, timelineKey, cancellationToken).ConfigureAwait(false))
            _logger.LogInformation("Timeline {TimelineKey} deleted: {Reason}", timelineKey, reason);
    }
}
