using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// The server roles and their members. The administrators role grants every operation; any other
/// role grants the operations it lists.
/// </summary>
public class ServerRoleDatabase
{
    public const string AdministratorsRoleName = "Administrators";
    private const string Collection = "serverRoles";

    private readonly DocumentDatabase _documentDatabase;

    public ServerRoleDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public async Task AddUserAsync(string roleName, int userId, CancellationToken cancellationToken)
    {
        // A missing role document is created on the first add.
        var role = await _documentDatabase.GetAsync<ServerRole>(Collection, roleName, cancellationToken)
            ?? new ServerRole { Name = roleName };
        // Adding an existing member writes nothing.
        if (role.UserIds.Contains(userId))
            return;

        // A new array is built and the whole document is saved back.
        role.UserIds = [.. role.UserIds, userId];
        await _documentDatabase.SaveAsync(Collection, roleName, role, cancellationToken);
    }

    public async Task<Operation[]> GetOperationsAsync(int userId, CancellationToken cancellationToken)
    {
        var roles = await _documentDatabase.GetAllAsync<ServerRole>(Collection, cancellationToken);
        // A user in no role gets an empty array. The administrators role, matched by exact name,
        // yields every Operation value. Distinct drops operations granted by more than one role.
        return roles
            .Where(r => r.UserIds.Contains(userId))
            .SelectMany(r => r.Name == AdministratorsRoleName ? Enum.GetValues<Operation>() : r.Operations)
            .Distinct()
            .ToArray();
    }
}
