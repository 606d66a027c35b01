namespace SelriZa.UI.Updates;

public class UpdateCheckResult
{
    public bool Success { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public AppUpdateManifest? Manifest { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}
