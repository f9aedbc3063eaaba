using System.Text.Json;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseWriter
{
    private readonly GlobalAppSettings _globalAppSettings;

    public LicenseWriter(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Stores the token's text as the licence in the global client settings.
    /// </summary>
    public async Task WriteLicenseAsync(LicenseToken token, CancellationToken cancellationToken)
    {
        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);

        // Keeps the other global client settings. Missing JSON or a missing licensing part starts
        // from empty.
        var globalClientSettings = new ClientSettings(updater.Get<string>(ClientSettings.GlobalKey)).DeserializeGlobal() ?? new GlobalClientSettings();
        globalClientSettings.Licensing ??= new LicensingClientSettings();
        // Only the licence is replaced. The rest of the settings are written back as they were
        // read.
        globalClientSettings.Licensing.License = token.Format();

        updater.Set(ClientSettings.GlobalKey, JsonSerializer.Serialize(globalClientSettings));
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
