namespace SelriZa.UI.Services;

/// <summary>
/// Reads an image for upload to the knowledge center. JPEG, PNG and WebP up to 10 MB are sent as
/// they are; anything else is refused with a message for the user.
/// </summary>
public static class KnowledgeImageCompressor
{
    public const long MaxBytes = 10 * 1024 * 1024;

    public sealed record PreparedImage(byte[] Bytes, string ContentType, string FileName);

    public static PreparedImage Prepare(string path)
    {
        if (!File.Exists(path))
            throw new InvalidOperationException("Görsel bulunamadı: " + Path.GetFileName(path));

        var contentType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => throw new InvalidOperationException("Desteklenmeyen görsel türü: " + Path.GetFileName(path))
        };

        if (new FileInfo(path).Length > MaxBytes)
            throw new InvalidOperationException("Görsel 10 MB sınırını aşıyor: " + Path.GetFileName(path));

        return new PreparedImage(File.ReadAllBytes(path), contentType, Path.GetFileName(path));
    }
}
