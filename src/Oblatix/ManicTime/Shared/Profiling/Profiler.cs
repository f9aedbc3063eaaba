using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Times named tasks: each disposal of a returned handle adds one call and its elapsed time to the
/// task's totals.
/// </summary>
public static class Profiler
{
    private static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    public static IDisposable Task([CallerMemberName] string name = null)
    {
        return NewTask(name);
    }

    public static IDisposable NewTask(string name)
    {
        var stopwatch = Stopwatch.StartNew();
        return Disposable.Create(() => Totals.AddOrUpdate(
            name,
            (1, stopwatch.Elapsed),
            (_, total) => (total.Count + 1, total.Total + stopwatch.Elapsed)));
    }

    internal static IEnumerable<KeyValuePair<string, (int Count, TimeSpan Total)>> GetTotals()
    {
        return Totals.ToArray();
    }
}
