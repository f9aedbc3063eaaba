using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Notifications are documents of the users they belong to.
/// </summary>
public class NotificationService
{
    /// <summary>
    /// Stored data lives under this name. Renaming it leaves existing documents behind.
    /// </summary>
    private const string Collection = "notifications";

    private readonly DocumentDatabase _documentDatabase;

    public NotificationService(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    /// <summary>
    /// Same collection as the batch removal below, for a single user.
    /// </summary>
    public Task DeleteUserAsync(int userId, CancellationToken cancellationToken)
    {
        return _documentDatabase.DeleteUserDocumentsAsync(Collection, userId, cancellationToken);
    }

    public Task RemoveAllDeletedUserReferencesAsync(int[] deletedUserIds, CancellationToken cancellationToken)
    {
        return _documentDatabase.DeleteUserDocumentsAsync(Collection, deletedUserIds, cancellationToken);
    }
}
