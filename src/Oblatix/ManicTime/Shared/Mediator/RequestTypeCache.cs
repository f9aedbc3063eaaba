using System.Reflection;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Shared.Mediator;

/// <summary>
/// The request types marked with <see cref="UiRequestAttribute"/>, by type name, found in this
/// assembly and the loaded assemblies that reference it.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = new(StringComparer.OrdinalIgnoreCase);

    public RequestTypeCache()
    {
        var assembly = typeof(RequestTypeCache).Assembly;
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a == assembly || a.GetReferencedAssemblies().Any(r => r.FullName == assembly.FullName));
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
        {
            if (!type.IsAbstract && typeof(IRequest).IsAssignableFrom(type) && type.GetCustomAttribute<UiRequestAttribute>(false) != null)
                _types.TryAdd(type.Name, type);
        }
    }

    /// <summary>
    /// Null when no request type has that name.
    /// </summary>
    public Type GetType(string requestName)
    {
        return _types.GetValueOrDefault(requestName);
    }
}
