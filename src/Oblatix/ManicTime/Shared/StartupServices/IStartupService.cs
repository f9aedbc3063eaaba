namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Started once after the container is built, stopped when the server stops.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}
