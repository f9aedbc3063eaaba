namespace Oblatix.ManicTime.Shared.Runtime;

public static class HostEnvironment
{
    /// <summary>
    /// "WindowsService" when run by the Windows service manager, else "Console".
    /// </summary>
    public static string Type => OperatingSystem.IsWindows() && !Environment.UserInteractive ? "WindowsService" : "Console";
}
