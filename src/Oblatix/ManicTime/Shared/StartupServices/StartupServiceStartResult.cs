namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    ServiceStarted,
    ServiceNotStarted
}
