namespace SelriZa.Core.Models;

/// <summary>One user app as rated by the virus/adware scan.</summary>
public class ScanResult
{
    public string Package { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string ApkPath { get; set; } = string.Empty;
    public bool HasLauncherEntry { get; set; }
    public string FirstInstallTime { get; set; } = string.Empty;
    public string LastUpdateTime { get; set; } = string.Empty;
    public int RiskScore { get; set; }
    public List<string> Reasons { get; set; } = new();
    public string InstallSource { get; set; } = string.Empty;
    public string RiskClass { get; set; } = string.Empty;
    public string Confidence { get; set; } = string.Empty;
    public string ReasonSummary { get; set; } = string.Empty;
    public string SuggestedAction { get; set; } = string.Empty;
    public bool IsDefaultLauncher { get; set; }
    public bool IsDefaultBrowser { get; set; }
}
