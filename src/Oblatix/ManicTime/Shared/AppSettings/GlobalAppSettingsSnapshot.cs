using System.Text.Json;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Reads only the dictionary it was given, which a commit replaces rather than changes.
/// </summary>
internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    private readonly string _dataDir;
    private readonly IReadOnlyDictionary<string, JsonElement> _values;

    public GlobalAppSettingsSnapshot(string dataDir, IReadOnlyDictionary<string, JsonElement> values)
    {
        _dataDir = dataDir;
        _values = values;
    }

    public T Get<T>(string key)
    {
        return GlobalAppSettings.Read<T>(_values, key);
    }

    public string DataDir()
    {
        return _dataDir;
    }

    public string LogsDir()
    {
        return Path.Combine(_dataDir, "Logs");
    }

    public DateTime? MinActivityDate()
    {
        return Get<DateTime?>("minActivityDate");
    }

    public string AuthenticationType()
    {
        // An unset authentication type falls back to the ManicTime built-in type.
        return Get<string>("authenticationType") ?? ManicTimeInternalIdentityNames.AuthenticationTypeManicTime;
    }

    public bool MultitenancyEnabled()
    {
        // An unset value gives false.
        return Get<bool>("multitenancy.enabled");
    }

    public ClientSettings GetClientSettings()
    {
        // The text is taken from this snapshot, and it is parsed only when DeserializeGlobal is
        // called.
        return new ClientSettings(Get<string>(ClientSettings.GlobalKey));
    }
}
