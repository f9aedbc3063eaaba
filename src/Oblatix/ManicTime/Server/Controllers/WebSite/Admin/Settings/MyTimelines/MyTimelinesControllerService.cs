/*
 * Merges a timeline into its owner's server tag timeline and then deletes the source timeline. The
 * caller needs tagging rights; the source is looked up by key, the owner's server tag timeline is
 * found, and merging that timeline into itself is refused. Tags are imported under an update lock
 * on the target, then the source is deleted under its own lock. The two locks are taken one after
 * the other and never held together, each with a ten-second wait limit.
 */
using System.Security.Cryptography;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class MyTimelinesControllerService(
    ITimelineService timelineService,
    ServerTagTimelineService serverTagTimelineService,
    TagImportService tagImportService,
    TimelineLockService timelineLockService,
    IAuthorizationTokenAccessor authorizationTokenAccessor)
{
    public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.UseTagging);

        // This lookup ignores the caller's cancellation token, unlike the calls after it.
        var sourceTimeline = await timelineService
            .GetTimelineAsync(sourceTimelineKey, CancellationToken.None)
            .ConfigureAwait(false);
        if (sourceTimeline == null)
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

        var serverTagTimeline = await serverTagTimelineService
            .GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken)
            .ConfigureAwait(false);
        if (serverTagTimeline == null)
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

        if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
            throw new OperationValidationException("Cannot merge same timeline!");

        using (await timelineLockService
            .LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
            .ConfigureAwait(false))
        {
            // Deletion runs only after this import completes, so an import that throws leaves the
            // source timeline in place.
            await tagImportService
                .ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.OnlyNew, cancellationToken)
                .ConfigureAwait(false);
        }

        using (await timelineLockService
            .LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken)
            .ConfigureAwait(false))
        {
            // The reason text is passed along with the deletion, and the third argument is null.
            await timelineService
                .DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
