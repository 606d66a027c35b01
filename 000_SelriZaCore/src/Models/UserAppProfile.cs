namespace SelriZa.Core.Models;

/// <summary>A user app read from the phone's package dump, with the signals and analyses built from it.</summary>
public class UserAppProfile
{
    public string PackageName { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string? ApkPath { get; set; }
    public string? Installer { get; set; }
    public bool HasLauncher { get; set; }
    public string? FirstInstallTime { get; set; }
    public string? LastUpdateTime { get; set; }
    public UserAppSignals? Signals { get; set; }
    public AdwareAnalysisResult? AdwareAnalysis { get; set; }
    public RiskAnalysisResult? RiskAnalysis { get; set; }
}
