using System.Text.Json;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A writable copy of the settings; CommitAsync saves it and notifies the subscribers.
/// Only one updater exists at a time: Dispose lets the next one in.
/// </summary>
public class GlobalAppSettingsUpdater : IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly Dictionary<string, JsonElement> _values;
    private bool _disposed;

    internal GlobalAppSettingsUpdater(GlobalAppSettings appSettings, Dictionary<string, JsonElement> values)
    {
        _appSettings = appSettings;
        _values = values;
    }

    public T Get<T>(string key)
    {
        return GlobalAppSettings.Read<T>(_values, key);
    }

    public void Set<T>(string key, T value)
    {
        if (value == null)
            _values.Remove(key);
        else
            _values[key] = JsonSerializer.SerializeToElement(value, GlobalAppSettings.JsonOptions);
    }

    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
        return _appSettings.CommitAsync(new Dictionary<string, JsonElement>(_values), cancellationToken);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _appSettings.ReleaseUpdater();
    }
}
