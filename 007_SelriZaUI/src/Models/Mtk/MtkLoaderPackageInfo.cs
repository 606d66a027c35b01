namespace SelriZa.UI.Models.Mtk;

public class MtkLoaderPackageInfo
{
    public bool Imported { get; set; }
    public string ManifestPath { get; set; } = string.Empty;
    public List<string> Messages { get; set; } = new();
    public string PackagePath { get; set; } = string.Empty;
}
