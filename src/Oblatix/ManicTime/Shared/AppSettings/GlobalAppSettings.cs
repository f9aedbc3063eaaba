using System.Reactive.Disposables;
using System.Text.Json;
using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server's settings: one JSON object of dotted keys in &lt;dataDir&gt;/settings.json. A snapshot
/// reads the values committed when it was taken; one updater at a time writes a copy back.
/// Tenant scopes reach the same global store.
/// </summary>
public class GlobalAppSettings
{
    /// <summary>
    /// Shared by snapshots and the updater, so reads and writes match property names in any case.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions FileOptions = new() { WriteIndented = true };

    private readonly string _dataDir;
    private readonly string _filePath;
    private readonly SemaphoreSlim _updaterLock = new(1, 1);
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
    // Replaced on commit, never changed in place, so snapshots can share it.
    private volatile Dictionary<string, JsonElement> _values;

    public GlobalAppSettings(string dataDir)
    {
        _dataDir = dataDir;
        _filePath = Path.Combine(dataDir, "settings.json");
        // A missing file, or one holding JSON null, starts with no values. Malformed JSON throws
        // here.
        _values = File.Exists(_filePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_filePath)) ?? new()
            : new();
    }

    /// <summary>
    /// Read from a fresh snapshot on every access; null when no time zone is set.
    /// </summary>
    public DateTimeZone TimeZone
    {
        get
        {
            var id = GetSnapshot().Get<string>("timeZone");
            return id == null ? null : new DateTimeZone(id);
        }
    }

    public string AdUsername => GetSnapshot().Get<string>("activeDirectory.username");

    public string AdPassword => GetSnapshot().Get<string>("activeDirectory.password");

    /// <summary>
    /// Cheap: the snapshot shares the current dictionary, which a commit replaces rather than
    /// changes.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(object scope = null, bool includeDefaults = false)
    {
        return new GlobalAppSettingsSnapshot(_dataDir, _values);
    }

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(object scope, bool includeDefaults)
    {
        return GetSnapshot(scope, includeDefaults);
    }

    public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
    {
        // Waits until the previous updater is disposed, so an updater that is never disposed
        // blocks all later ones. A cancelled wait throws without taking the lock.
        await _updaterLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A copy, so edits stay invisible to snapshots until they are committed.
        return new GlobalAppSettingsUpdater(this, new Dictionary<string, JsonElement>(_values));
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
    {
        return GetUpdaterAsync(cancellationToken);
    }

    /// <summary>
    /// Dispose the returned object to stop the notifications.
    /// </summary>
    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_subscribers)
            _subscribers.Add(onChanged);
        return Disposable.Create(() =>
        {
            lock (_subscribers)
                _subscribers.Remove(onChanged);
        });
    }

    internal static T Read<T>(IReadOnlyDictionary<string, JsonElement> values, string key)
    {
        // A null key, a missing key or JSON null gives default(T). A value that does not fit T
        // throws from the deserializer.
        return key != null && values.TryGetValue(key, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.Deserialize<T>(JsonOptions)
            : default;
    }

    internal async Task CommitAsync(Dictionary<string, JsonElement> values, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_dataDir);
        // Written beside the file and moved over it, so a failed write leaves the old settings.
        var tempPath = _filePath + ".tmp";
        await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(values, FileOptions), cancellationToken).ConfigureAwait(false);
        // The file is replaced before the in-memory values, so a failed write changes neither.
        File.Move(tempPath, _filePath, true);
        // Snapshots taken before this point keep reading the old values.
        _values = values;

        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        // Subscribers are copied under the lock and called outside it, so one may subscribe or
        // unsubscribe without deadlock. An exception from one skips the rest and fails the commit
        // after the file is already saved.
        lock (_subscribers)
            subscribers = _subscribers.ToArray();
        var snapshot = GetSnapshot();
        foreach (var subscriber in subscribers)
            subscriber(snapshot);
    }

    internal void ReleaseUpdater()
    {
        _updaterLock.Release();
    }
}
