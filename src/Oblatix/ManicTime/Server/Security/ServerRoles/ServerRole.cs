using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// A role document of the "serverRoles" collection, stored under its name.
/// </summary>
public class ServerRole
{
    public string Name { get; set; }
    public int[] UserIds { get; set; } = [];
    public Operation[] Operations { get; set; } = [];
}
