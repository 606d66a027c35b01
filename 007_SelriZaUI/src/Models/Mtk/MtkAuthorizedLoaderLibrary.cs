namespace SelriZa.UI.Models.Mtk;

public class MtkAuthorizedLoaderLibrary
{
    public List<MtkAuthorizedLoaderManifestEntry> Entries { get; set; } = new();
    public string LibraryPath { get; set; } = string.Empty;
    public List<MtkAuthorizedLoaderManifest> Manifests { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
