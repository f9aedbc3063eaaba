using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists are documents of the users they belong to.
/// </summary>
public class TagCombinationListDatabase
{
    /// <summary>
    /// Stored data lives under this name. Renaming it leaves existing documents behind.
    /// </summary>
    private const string Collection = "tagCombinationLists";

    private readonly DocumentDatabase _documentDatabase;

    public TagCombinationListDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public Task RemoveAllDeletedUserReferencesAsync(int[] deletedUserIds, CancellationToken cancellationToken)
    {
        return _documentDatabase.DeleteUserDocumentsAsync(Collection, deletedUserIds, cancellationToken);
    }
}
