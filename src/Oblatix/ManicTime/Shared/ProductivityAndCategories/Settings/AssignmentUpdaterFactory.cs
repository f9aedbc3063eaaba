using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Category assignments are documents of the users they belong to.
/// </summary>
public class AssignmentUpdaterFactory
{
    private const string Collection = "categoryAssignments";

    private readonly DocumentDatabase _documentDatabase;

    public AssignmentUpdaterFactory(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public Task RemoveAllDeletedUserReferencesAsync(int[] deletedUserIds, CancellationToken cancellationToken)
    {
        return _documentDatabase.DeleteUserDocumentsAsync(Collection, deletedUserIds, cancellationToken);
    }
}
