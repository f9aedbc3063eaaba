using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Checks at start that the configured storage provider is the one this server has.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
    private const string SupportedProviderName = "SQLite";

    public static string DefaultProviderName { get; set; }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        if (DefaultProviderName != SupportedProviderName)
            throw new NotSupportedException("Storage provider '" + DefaultProviderName + "' is not supported.");

        ApplicationLog.WriteInfo("Storage provider: " + DefaultProviderName);
        return Task.FromResult(StartupServiceStartResult.ServiceStarted);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
