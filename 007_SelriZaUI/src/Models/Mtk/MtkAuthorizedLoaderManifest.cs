namespace SelriZa.UI.Models.Mtk;

public class MtkAuthorizedLoaderManifest
{
    public List<MtkAuthorizedLoaderManifestEntry> Entries { get; set; } = new();
}
