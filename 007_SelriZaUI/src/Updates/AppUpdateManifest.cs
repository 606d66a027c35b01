namespace SelriZa.UI.Updates;

/// <summary>The update server's description of the newest release.</summary>
public class AppUpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}
