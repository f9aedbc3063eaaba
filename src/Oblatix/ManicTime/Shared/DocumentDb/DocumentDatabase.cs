using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// JSON documents by (collection, id) in one table of the SQLite file &lt;dataDir&gt;/server.db, with the
/// time each was last saved, and a counter of ids per collection.
/// </summary>
public class DocumentDatabase
{
    /// <summary>
    /// Reads match property names in any case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string _connectionString;

    public DocumentDatabase(GlobalAppSettings appSettings)
    {
        var dataDir = appSettings.GetSnapshot().DataDir();
        // The constructor creates the folder and both tables, so no later call needs setup. IF NOT
        // EXISTS makes a repeated start harmless.
        Directory.CreateDirectory(dataDir);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(dataDir, "server.db") }.ToString();

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // WAL lets readers go on while another connection writes, and SQLite keeps this mode in
        // the file.
        command.CommandText =
            "PRAGMA journal_mode = WAL;" +
            "CREATE TABLE IF NOT EXISTS Documents (Collection TEXT NOT NULL, Id TEXT NOT NULL, Json TEXT NOT NULL, " +
            "UpdatedUtcTime INTEGER NOT NULL, PRIMARY KEY (Collection, Id));" +
            "CREATE TABLE IF NOT EXISTS Sequences (Collection TEXT NOT NULL PRIMARY KEY, LastId INTEGER NOT NULL);";
        command.ExecuteNonQuery();
    }

    public async Task<T> GetAsync<T>(string collection, string id, CancellationToken cancellationToken)
    {
        // Each call opens and closes its own connection, so calls can run concurrently.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection,
            "SELECT Json FROM Documents WHERE Collection = $collection AND Id = $id", collection, id);
        var json = (string)await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // A missing row and a stored JSON null both give default(T).
        return json == null ? default : JsonSerializer.Deserialize<T>(json, JsonOptions);
    }

    public async Task<List<T>> GetAllAsync<T>(string collection, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection,
            "SELECT Json FROM Documents WHERE Collection = $collection ORDER BY rowid", collection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var documents = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            documents.Add(JsonSerializer.Deserialize<T>(reader.GetString(0), JsonOptions));
        return documents;
    }

    public async Task SaveAsync<T>(string collection, string id, T document, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection,
            "INSERT INTO Documents (Collection, Id, Json, UpdatedUtcTime) VALUES ($collection, $id, $json, $time) " +
            "ON CONFLICT (Collection, Id) DO UPDATE SET Json = excluded.Json, UpdatedUtcTime = excluded.UpdatedUtcTime",
            collection, id);
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(document, JsonOptions));
        // Stamped with the server clock at save time, not a time taken from the document.
        command.Parameters.AddWithValue("$time", DateTime.UtcNow.Ticks);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> DeleteAsync(string collection, string id, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection,
            "DELETE FROM Documents WHERE Collection = $collection AND Id = $id", collection, id);
        // True only when a row was removed; a missing id gives false.
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// 1, 2, 3 … per collection; an id is never given twice, even after its document is deleted.
    /// </summary>
    public async Task<int> NextIdAsync(string collection, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The first call for a collection stores 1, and each later call adds 1 and returns the new
        // value in the same statement. Two callers never get the same id: 1, then 2, then 3.
        await using var command = CreateCommand(connection,
            "INSERT INTO Sequences (Collection, LastId) VALUES ($collection, 1) " +
            "ON CONFLICT (Collection) DO UPDATE SET LastId = LastId + 1 RETURNING LastId", collection);
        // LastId is a 64-bit integer, so a value past int.MaxValue makes the conversion throw.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string collection, DocumentQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The connection stays open until the enumeration ends or is disposed.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection,
            "SELECT Id, UpdatedUtcTime FROM Documents WHERE Collection = $collection ORDER BY rowid", collection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return new DocumentMetadata
            {
                Collection = collection,
                Id = reader.GetString(0),
                UpdatedUtcTime = new DateTime(reader.GetInt64(1), DateTimeKind.Utc)
            };
        }
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, string collection, string id = null)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$collection", collection);
        // $id is bound only when an id is given.
        if (id != null)
            command.Parameters.AddWithValue("$id", id);
        return command;
    }
}
