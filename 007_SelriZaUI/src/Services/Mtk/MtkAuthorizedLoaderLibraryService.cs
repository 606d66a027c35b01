using System.IO;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkAuthorizedLoaderLibraryService : IMtkAuthorizedLoaderLibraryService
{
    private readonly IMtkLoaderManifestService _manifestService;

    public string LibraryPath { get; }

    /// <summary>
    /// Null arguments fall back to the default manifest service and the local library path.
    /// </summary>
    public MtkAuthorizedLoaderLibraryService(
        IMtkLoaderManifestService? manifestService = null,
        string? libraryPath = null)
    {
        _manifestService = manifestService ?? new MtkLoaderManifestService();
        LibraryPath = string.IsNullOrWhiteSpace(libraryPath)
            ? MtkLoaderLibraryBootstrapper.LocalLibraryPath
            : libraryPath;
    }

    public MtkAuthorizedLoaderLibrary ScanLibrary()
    {
        // Packaged loaders are installed only when the default local library is scanned. A custom
        // path is scanned as it stands.
        if (LibraryPath.Equals(MtkLoaderLibraryBootstrapper.LocalLibraryPath, StringComparison.OrdinalIgnoreCase))
            MtkLoaderLibraryBootstrapper.EnsurePackagedLoadersInstalled();

        Directory.CreateDirectory(LibraryPath);
        var library = new MtkAuthorizedLoaderLibrary
        {
            LibraryPath = LibraryPath
        };

        // Reads any .json file at any depth whose name contains "manifest" in any case.
        foreach (var manifestPath in Directory.EnumerateFiles(LibraryPath, "*.json", SearchOption.AllDirectories)
                     .Where(x => Path.GetFileName(x).Contains("manifest", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var manifest = _manifestService.LoadLocalManifest(manifestPath);
                library.Manifests.Add(manifest);
                library.Entries.AddRange(manifest.Entries);
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
            {
                library.Warnings.Add($"{manifestPath}: {ex.Message}");
            }
        }

        // The bundled manifest is used only when none loaded. A manifest that loaded with zero
        // entries still counts.
        if (library.Manifests.Count == 0)
        {
            var manifest = _manifestService.LoadDefaultLocalManifest();
            library.Manifests.Add(manifest);
            library.Entries.AddRange(manifest.Entries);
        }

        return library;
    }
}
