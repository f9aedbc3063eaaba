namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// A read-only copy of the settings. A missing or null key gives the type's default.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    T Get<T>(string key);

    string DataDir();

    string LogsDir();

    DateTime? MinActivityDate();

    string AuthenticationType();

    bool MultitenancyEnabled();

    ClientSettings GetClientSettings();
}
