/*
 * Moves catalog packages between files, the store and an HTTPS source, capping every payload at 16
 * << 20 bytes (16,777,216). Files and downloads are decoded as strict UTF-8, which throws on
 * invalid bytes, and passed to CatalogCodec.Parse. UpdateUrl reads an optional address from a
 * settings JSON file, and DownloadAsync fetches from such an address.
 */
using System.Text;
using System.Text.Json;

namespace SelriZa.Compatibility;

public static class CatalogUpdate
{
    public static CatalogPackage ReadFile(string path)
    {
        // The size comes from file metadata before any text is read.
        if (new FileInfo(path).Length > 16 << 20) throw new InvalidDataException("Katalog 16 MB sınırını aşıyor.");
        return CatalogCodec.Parse(File.ReadAllText(path, new UTF8Encoding(false, true)));
    }

    public static void Export(string path, CatalogPackage package)
    {
        CatalogCodec.Validate(package);
        var text = JsonSerializer.Serialize(package, CatalogCodec.Json);
        if (Encoding.UTF8.GetByteCount(text) > 16 << 20)
            throw new InvalidDataException("Katalog boyut sınırını aşıyor.");
        // The text is written to a uniquely named temp file and then moved over the target, so a
        // partial write never replaces an existing catalog; finally removes the temp file if the
        // move did not happen.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            File.Move(tmp, path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }

    public static string? UpdateUrl(string settingsPath)
    {
        if (!File.Exists(settingsPath)) return null;
        if (new FileInfo(settingsPath).Length > 8192) throw new InvalidDataException("Güncelleme ayarı çok büyük.");
        using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
        // A missing file, a missing or null property, or a blank string all return null; only an
        // address that is present but not HTTPS throws.
        if (!doc.RootElement.TryGetProperty("UpdateUrl", out var value) || value.ValueKind == JsonValueKind.Null) return null;
        var url = value.GetString();
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!CatalogCodec.TrySourceUri(url!, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Katalog güncelleme adresi HTTPS olmalı.");
        return url;
    }

    public static async Task<CatalogPackage> DownloadAsync(string url, CancellationToken token)
    {
        if (!CatalogCodec.TrySourceUri(url, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("Geçersiz HTTPS katalog adresi.");
        // Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode instead of
        // leading away from the HTTPS address.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // This rejects an announced oversize body early; with no Content-Length the comparison is
        // false, and the read loop enforces the limit instead.
        if (response.Content.Headers.ContentLength > 16 << 20)
            throw new InvalidDataException("İndirilen katalog çok büyük.");
        using var memory = new MemoryStream();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        var block = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(block, token)) > 0)
        {
            if (memory.Length + read > 16 << 20) throw new InvalidDataException("İndirilen katalog çok büyük.");
            await memory.WriteAsync(block.AsMemory(0, read), token);
        }
        return CatalogCodec.Parse(new UTF8Encoding(false, true).GetString(memory.ToArray()));
    }
}
