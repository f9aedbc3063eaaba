using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public class TagImportService
{
    private readonly ITimelineService _timelineService;

    public TagImportService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    /// <summary>
    /// Copies into the target the source's tags it does not have yet (TagMode.OnlyNew, the only
    /// mode). The target is read again first, so tags saved since the caller read it are kept.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        var current = await _timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false) ?? target;
        var newTags = source.Tags.Except(current.Tags).ToArray();
        if (newTags.Length == 0)
            return;

        current.Tags.AddRange(newTags);
        await _timelineService.SaveTimelineAsync(current, cancellationToken).ConfigureAwait(false);
    }
}
