/*
 * Keeps cases as JSON payloads in one SQLite table keyed by case id, with the normalized model and
 * the UTC update time as columns for lookup and ordering. Every call opens its own unpooled
 * connection through Open, which also creates the directory, table and index on demand. Save uses
 * the stored Revision for optimistic concurrency inside one transaction, and Read validates each
 * payload it returns. Export writes a single case to a file through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SelriZa.Diagnostics;

/// <summary>Durable cases in SQLite. Connections are closed after each call.</summary>
public sealed class MeasurementStore
{
    public string FilePath { get; }

    public MeasurementStore(string filePath) =>
        FilePath = Path.GetFullPath(filePath);

    /// <summary>
    /// Pooling is off, so disposing the connection releases the database file after each call. The
    /// schema statements are idempotent and run on every open.
    /// </summary>
    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // busy_timeout makes a locked database wait up to 5000 ms instead of failing at once.
        command.CommandText = """
            PRAGMA busy_timeout=5000;
            CREATE TABLE IF NOT EXISTS measurement_cases(
                id TEXT PRIMARY KEY, model TEXT NOT NULL, updated TEXT NOT NULL, payload TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_measurement_model ON measurement_cases(model);
            """;
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// The caller must pass back the Revision it loaded, or 0 for a new case. The returned record
    /// carries the new revision and timestamp and must be used for the next save.
    /// </summary>
    public MeasurementCase Save(MeasurementCase data)
    {
        MeasurementCodec.Validate(data);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using (var check = connection.CreateCommand())
        {
            check.Transaction = transaction;
            check.CommandText = "SELECT payload FROM measurement_cases WHERE id=$id";
            check.Parameters.AddWithValue("$id", data.Id.ToString("D"));
            // The current revision is read from the stored payload rather than a column. A missing
            // row counts as revision 0.
            var current = check.ExecuteScalar() as string;
            long currentRevision = current == null
                ? 0
                : JsonSerializer.Deserialize<MeasurementCase>(current, MeasurementCodec.Json)!.Revision;
            // If two windows load revision 3, the first save stores revision 4, and the second
            // save then fails here because 4 is not 3.
            if (currentRevision != data.Revision)
                throw new InvalidOperationException(
                    "Vaka başka bir pencerede değişti. Kaydedilmiş vakayı yeniden yükleyin.");
        }
        // checked makes a long overflow throw instead of wrapping to a negative revision, which
        // Validate would reject.
        var saved = data with { Revision = checked(data.Revision + 1), UpdatedAt = DateTimeOffset.UtcNow };
        string json = JsonSerializer.Serialize(saved, MeasurementCodec.Json);
        // The 4 MiB limit is 4,194,304 bytes of UTF-8, measured after serialization and before any
        // write.
        if (Encoding.UTF8.GetByteCount(json) > 4_194_304)
            throw new InvalidDataException("Vaka dosyası 4 MiB sınırını aşıyor.");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO measurement_cases(id,model,updated,payload) VALUES($id,$model,$updated,$payload)
            ON CONFLICT(id) DO UPDATE SET model=excluded.model,updated=excluded.updated,payload=excluded.payload;
            """;
        command.Parameters.AddWithValue("$id", data.Id.ToString("D"));
        // Only the lookup column is trimmed and upper-cased; the payload keeps the model as typed,
        // and Read normalizes its argument the same way.
        command.Parameters.AddWithValue("$model", data.Model.Trim().ToUpperInvariant());
        // A fixed UTC round-trip format makes string order match time order, which the ORDER BY in
        // Read relies on.
        command.Parameters.AddWithValue("$updated", saved.UpdatedAt.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$payload", json);
        command.ExecuteNonQuery();
        transaction.Commit();
        return saved;
    }

    /// <summary>
    /// Returns at most the 200 newest cases of one model.
    /// </summary>
    public IReadOnlyList<MeasurementCase> Read(string model)
    {
        // Returns early when the file is missing, so a read never creates an empty database.
        if (!File.Exists(FilePath))
            return Array.Empty<MeasurementCase>();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM measurement_cases WHERE model=$model ORDER BY updated DESC LIMIT 200";
        command.Parameters.AddWithValue("$model", model.Trim().ToUpperInvariant());
        using var reader = command.ExecuteReader();
        var result = new List<MeasurementCase>();
        while (reader.Read())
        {
            var value = JsonSerializer.Deserialize<MeasurementCase>(reader.GetString(0), MeasurementCodec.Json)
                ?? throw new InvalidDataException("Ölçüm kaydı okunamadı.");
            // A single invalid stored payload makes the whole read throw instead of being skipped.
            MeasurementCodec.Validate(value);
            result.Add(value);
        }
        return result;
    }

    /// <summary>
    /// Exports the case as given; the revision is not changed and no database is involved.
    /// </summary>
    public static void Export(string path, MeasurementCase data)
    {
        MeasurementCodec.Validate(data);
        string destination = Path.GetFullPath(path);
        // A random suffix keeps the temporary file unique and in the destination's directory, so
        // the move stays on the same volume.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(data, MeasurementCodec.Json), new UTF8Encoding(false));
            // The destination is replaced only after the full text has been written, so a failed
            // write leaves any earlier export in place.
            File.Move(temp, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; this removes it only when
            // writing or moving failed.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
