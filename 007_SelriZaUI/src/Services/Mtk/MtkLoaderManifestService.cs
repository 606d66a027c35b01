using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkLoaderManifestService : IMtkLoaderManifestService
{
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// A missing file returns an empty manifest. Malformed JSON throws JsonException, which the
    /// library scan turns into a warning.
    /// </summary>
    public MtkAuthorizedLoaderManifest LoadLocalManifest(string manifestPath)
    {
        if (!File.Exists(manifestPath))
            return new MtkAuthorizedLoaderManifest();

        return JsonSerializer.Deserialize<MtkAuthorizedLoaderManifest>(File.ReadAllText(manifestPath), _jsonOptions)
               ?? new MtkAuthorizedLoaderManifest();
    }

    public MtkAuthorizedLoaderManifest LoadDefaultLocalManifest()
    {
        var path = MtkSupportMatrixService.ResolveConfigPath("MtkAuthorizedLoaderManifest.json");
        return LoadLocalManifest(path);
    }

    public MtkValidationResult ValidateManifest(MtkAuthorizedLoaderManifest manifest, string libraryPath)
    {
        var result = new MtkValidationResult();
        // Ids are grouped case-insensitively, so "DA1" and "da1" are reported as one duplicate.
        foreach (var duplicate in manifest.Entries.GroupBy(x => x.LoaderId, StringComparer.OrdinalIgnoreCase)
                     .Where(x => x.Count() > 1)
                     .Select(x => x.Key))
        {
            Add(result, "Warning", "DUPLICATE_LOADER_ID", $"Duplicate loaderId: {duplicate}");
        }

        // Only a blank id, a blank path or a blank hash count as errors. An untrusted entry, a
        // missing licence note or a missing file are only warnings.
        foreach (var entry in manifest.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.LoaderId))
                Add(result, "Error", "LOADER_ID_EMPTY", "LoaderId bos.");
            if (string.IsNullOrWhiteSpace(entry.DisplayName))
                Add(result, "Warning", "LOADER_NAME_EMPTY", $"{entry.LoaderId}: DisplayName bos.");
            // Flagged only when both RelativePath and FileName are blank, because either one can
            // locate the file.
            if (string.IsNullOrWhiteSpace(entry.RelativePath) && string.IsNullOrWhiteSpace(entry.FileName))
                Add(result, "Error", "LOADER_PATH_EMPTY", $"{entry.LoaderId}: Dosya yolu bos.");
            if (entry.TrustStatus != MtkLoaderTrustStatus.Trusted)
                Add(result, "Warning", "LOADER_NOT_TRUSTED", $"{entry.LoaderId}: Trusted degil.");
            if (string.IsNullOrWhiteSpace(entry.Sha256))
                Add(result, "Error", "LOADER_HASH_EMPTY", $"{entry.LoaderId}: SHA256 bos.");
            if (string.IsNullOrWhiteSpace(entry.LicenseNote))
                Add(result, "Warning", "LOADER_LICENSE_EMPTY", $"{entry.LoaderId}: kaynak/lisans notu bos.");

            var resolvedPath = ResolveEntryPath(libraryPath, entry);
            if (!File.Exists(resolvedPath))
                Add(result, "Warning", "LOADER_FILE_MISSING", $"{entry.LoaderId}: dosya yok: {resolvedPath}");
        }

        return result;
    }

    internal static string ResolveEntryPath(string libraryPath, MtkAuthorizedLoaderManifestEntry entry)
    {
        // RelativePath wins over FileName. Forward slashes are converted and the result is
        // normalised, so "a/b.bin" under the library becomes a full path with the platform
        // separator.
        var relative = string.IsNullOrWhiteSpace(entry.RelativePath) ? entry.FileName : entry.RelativePath;
        return Path.GetFullPath(Path.Combine(libraryPath, relative.Replace('/', Path.DirectorySeparatorChar)));
    }

    private static void Add(MtkValidationResult result, string level, string code, string message) =>
        result.Messages.Add(new MtkValidationMessage { Level = level, Code = code, Message = message });
}
