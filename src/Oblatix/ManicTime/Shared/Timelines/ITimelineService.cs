using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    /// <summary>
    /// Null when there is no such timeline.
    /// </summary>
    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(GetTimelinesOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Inserts or replaces the timeline under its key.
    /// </summary>
    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment = null, CancellationToken cancellationToken = default);
}
