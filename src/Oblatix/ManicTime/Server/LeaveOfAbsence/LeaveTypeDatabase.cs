using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leave types are documents of the users they belong to.
/// </summary>
public class LeaveTypeDatabase
{
    /// <summary>
    /// Stored data lives under this name. Renaming it leaves existing documents behind.
    /// </summary>
    private const string Collection = "leaveTypes";

    private readonly DocumentDatabase _documentDatabase;

    public LeaveTypeDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public Task RemoveAllDeletedUserReferencesAsync(int[] deletedUserIds, CancellationToken cancellationToken)
    {
        return _documentDatabase.DeleteUserDocumentsAsync(Collection, deletedUserIds, cancellationToken);
    }
}
