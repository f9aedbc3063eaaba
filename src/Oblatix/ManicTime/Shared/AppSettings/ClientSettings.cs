using System.Text.Json;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The client settings kept in the server settings; the global part is JSON text.
/// </summary>
public class ClientSettings
{
    /// <summary>
    /// The settings key of the global part.
    /// </summary>
    public const string GlobalKey = "clientSettings.global";

    private readonly string _global;

    public ClientSettings(string global)
    {
        _global = global;
    }

    public GlobalClientSettings DeserializeGlobal()
    {
        return string.IsNullOrEmpty(_global)
            ? null
            : JsonSerializer.Deserialize<GlobalClientSettings>(_global, GlobalAppSettings.JsonOptions);
    }
}
