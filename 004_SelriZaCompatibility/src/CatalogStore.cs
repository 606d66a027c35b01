/*
 * Keeps the compatibility catalog in a SQLite file as one metadata row (revision and publish time)
 * plus one JSON payload row per entry. Each public operation opens its own unpooled connection and
 * works inside one transaction, reading the current state through the private Read before deciding
 * anything. ApplyPackage replaces the whole catalog only when the package has a higher revision.
 * Merge overlays entries onto the current set and raises the revision by one, failing if the
 * revision changed since the caller saw it. Both save through Write, which rewrites all rows.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SelriZa.Compatibility;

public sealed class CatalogStore
{
    private readonly string _connectionString;

    public CatalogStore(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // With pooling off, disposing a connection releases the database file; DefaultTimeout is
        // in seconds.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false,
            DefaultTimeout = 10
        }.ToString();

        using var connection = Open();
        using var command = connection.CreateCommand();
        // The CHECK limits catalog_meta to the single row id=1, and COLLATE NOCASE makes entry ids
        // unique regardless of ASCII case.
        command.CommandText =
            "CREATE TABLE IF NOT EXISTS catalog_meta (id INTEGER PRIMARY KEY CHECK(id=1), revision INTEGER NOT NULL, published TEXT NOT NULL); " +
            "CREATE TABLE IF NOT EXISTS compatibility (id TEXT PRIMARY KEY COLLATE NOCASE, kind INTEGER NOT NULL, payload TEXT NOT NULL);";
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    public CatalogPackage Read()
    {
        using var connection = Open();
        // A single transaction makes the metadata read and the entry read see the same committed
        // state.
        using var transaction = connection.BeginTransaction();
        var result = Read(connection, transaction);
        transaction.Commit();
        return result;
    }

    private static CatalogPackage Read(SqliteConnection connection, SqliteTransaction transaction)
    {
        // These defaults describe a store that was never written: revision 0, the Unix epoch as
        // publish time, and no entries.
        long revision = 0;
        string published = DateTimeOffset.UnixEpoch.ToString("O");
        using var meta = connection.CreateCommand();
        meta.Transaction = transaction;
        meta.CommandText = "SELECT revision,published FROM catalog_meta WHERE id=1";
        using (var reader = meta.ExecuteReader())
        {
            if (reader.Read())
            {
                revision = reader.GetInt64(0);
                published = reader.GetString(1);
            }
        }

        meta.CommandText = "SELECT payload FROM compatibility ORDER BY id";
        var entries = new List<CompatibilityEntry>();
        using (var reader = meta.ExecuteReader())
            while (reader.Read())
                entries.Add(JsonSerializer.Deserialize<CompatibilityEntry>(reader.GetString(0), CatalogCodec.Json) ??
                            throw new InvalidDataException("Bozuk katalog satırı."));

        var result = new CatalogPackage { Revision = revision, PublishedAt = published, Entries = entries };
        // Validation is skipped only at revision 0, so an empty store that was never published can
        // still be read.
        if (revision != 0) CatalogCodec.Validate(result);
        return result;
    }

    public bool ApplyPackage(CatalogPackage package)
    {
        CatalogCodec.Validate(package);
        if (package.Entries.Count == 0) throw new InvalidDataException("Boş katalog yayımlanamaz.");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var current = Read(connection, transaction);
        // A package that is not newer returns false (for example revision 5 against a stored 5),
        // and the transaction is disposed without a commit, so nothing changes.
        if (package.Revision <= current.Revision) return false;
        Write(connection, transaction, package);
        transaction.Commit();
        return true;
    }

    public void Merge(IReadOnlyList<CompatibilityEntry> entries, long expectedRevision)
    {
        if (entries.Count == 0) throw new InvalidDataException("İçe aktarılacak kayıt yok.");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var current = Read(connection, transaction);
        // The caller must pass the revision its preview was built from, so concurrent changes are
        // detected.
        if (current.Revision != expectedRevision) throw new InvalidOperationException("Katalog değişti. Önizlemeyi yeniden hazırlayın.");
        // Keys compare case-insensitively, so an imported "ab12" replaces a stored "AB12" rather
        // than adding a second row.
        var map = current.Entries.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            CatalogCodec.Validate(entry);
            if (map.TryGetValue(entry.Id, out var old) && old.Kind != entry.Kind)
                throw new InvalidDataException($"{entry.Id}: aynı grup kodu farklı parça türünde kullanılamaz.");
            map[entry.Id] = entry;
        }
        // The new revision is exactly one above the stored one; checked throws OverflowException
        // at long.MaxValue instead of wrapping.
        var package = new CatalogPackage
        {
            Revision = checked(current.Revision + 1),
            PublishedAt = DateTimeOffset.UtcNow.ToString("O"),
            Entries = map.Values.ToList()
        };
        CatalogCodec.Validate(package);
        Write(connection, transaction, package);
        transaction.Commit();
    }

    private static void Write(SqliteConnection connection, SqliteTransaction transaction, CatalogPackage package)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // This is a full replace, so stored entries that are absent from the package are deleted.
        command.CommandText = "DELETE FROM compatibility";
        command.ExecuteNonQuery();
        command.CommandText = "INSERT INTO compatibility(id,kind,payload) VALUES($id,$kind,$payload)";
        // The parameters are created once and reassigned for each entry, so one command serves
        // every insert.
        var id = command.Parameters.Add("$id", SqliteType.Text);
        var kind = command.Parameters.Add("$kind", SqliteType.Integer);
        var payload = command.Parameters.Add("$payload", SqliteType.Text);
        foreach (var entry in package.Entries)
        {
            id.Value = entry.Id; kind.Value = (int)entry.Kind;
            payload.Value = JsonSerializer.Serialize(entry, CatalogCodec.Json);
            command.ExecuteNonQuery();
        }
        // The row parameters are removed so the metadata statement carries only its own two.
        command.Parameters.Clear();
        // The upsert inserts the metadata row on the first write and overwrites it after that.
        command.CommandText = "INSERT INTO catalog_meta(id,revision,published) VALUES(1,$revision,$published) " +
            "ON CONFLICT(id) DO UPDATE SET revision=excluded.revision,published=excluded.published";
        command.Parameters.AddWithValue("$revision", package.Revision);
        command.Parameters.AddWithValue("$published", package.PublishedAt);
        command.ExecuteNonQuery();
    }
}
