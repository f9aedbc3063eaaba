using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

/// <summary>
/// Reads the setting each time, so a change applies at once.
/// </summary>
public class MultitenancySettings : IMultitenancySettings
{
    private readonly GlobalAppSettings _globalAppSettings;

    public MultitenancySettings(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public bool Enabled => _globalAppSettings.GetSnapshot().MultitenancyEnabled();
}
