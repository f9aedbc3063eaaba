using Oblatix.ManicTime.Shared.Runtime;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    /// <summary>
    /// The main assembly's version: major.minor.build.
    /// </summary>
    public string ApplicationVersionString { get; } = MainAssembly.Current.GetName().Version?.ToString(3);
}
