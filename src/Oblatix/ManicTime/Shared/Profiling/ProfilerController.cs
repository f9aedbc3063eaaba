using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class ProfilerController
{
    /// <summary>
    /// Writes the application's run time and each timed task's totals, longest first, to the log.
    /// </summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Application time: {0}", getAppTime());
        foreach (var (name, total) in Profiler.GetTotals().OrderByDescending(t => t.Value.Total))
            ApplicationLog.WriteInfo("Profiler {0}: {1} calls, {2}", name, total.Count, total.Total);
    }
}
