using System.Reflection;

namespace Oblatix.ManicTime.Shared.Runtime;

public static class MainAssembly
{
    /// <summary>
    /// The server program's assembly (also when a test host is the entry assembly).
    /// </summary>
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}
