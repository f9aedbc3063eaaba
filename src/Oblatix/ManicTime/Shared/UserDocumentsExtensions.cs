using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// For the stores whose documents each belong to one user (an <c>int UserId</c> property).
/// </summary>
public static class UserDocumentsExtensions
{
    public static Task DeleteUserDocumentsAsync(this DocumentDatabase documentDatabase, string collection, int userId, CancellationToken cancellationToken)
    {
        return documentDatabase.DeleteUserDocumentsAsync(collection, new[] { userId }, cancellationToken);
    }

    /// <summary>
    /// Deletes every document of the collection whose UserId is one of the given ids.
    /// </summary>
    public static async Task DeleteUserDocumentsAsync(this DocumentDatabase documentDatabase, string collection, int[] userIds, CancellationToken cancellationToken)
    {
        if (userIds.Length == 0)
            return;

        var ids = new List<string>();
        await foreach (var metadata in documentDatabase.GetMetadataAsync(collection, DocumentQuery.All, cancellationToken).ConfigureAwait(false))
            ids.Add(metadata.Id);

        foreach (var id in ids)
        {
            var document = await documentDatabase.GetAsync<UserDocument>(collection, id, cancellationToken).ConfigureAwait(false);
            if (document != null && userIds.Contains(document.UserId))
                await documentDatabase.DeleteAsync(collection, id, cancellationToken).ConfigureAwait(false);
        }
    }

    private class UserDocument
    {
        public int UserId { get; set; }
    }
}
