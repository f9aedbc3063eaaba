using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Annual leave allowances are documents of the users they belong to.
/// </summary>
public class AnnualLeaveDatabase
{
    /// <summary>
    /// Stored data lives under this name. Renaming it leaves existing documents behind.
    /// </summary>
    private const string Collection = "annualLeaves";

    private readonly DocumentDatabase _documentDatabase;

    public AnnualLeaveDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public Task RemoveAllDeletedUserReferencesAsync(int[] deletedUserIds, CancellationToken cancellationToken)
    {
        return _documentDatabase.DeleteUserDocumentsAsync(Collection, deletedUserIds, cancellationToken);
    }
}
