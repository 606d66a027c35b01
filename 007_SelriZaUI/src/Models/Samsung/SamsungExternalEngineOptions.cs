namespace SelriZa.UI.Models.Samsung;

public class SamsungExternalEngineOptions
{
    public bool? SupportsCommandLineAutomation { get; set; }
    public bool IsGuiOnlyEngine { get; set; }
    public string CapabilityMessage { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public bool CaptureStdout { get; set; }
    public bool CaptureStderr { get; set; }
    public SamsungExternalEngineProfile Profile { get; set; } = new();
    public bool EngineValidateOk { get; set; }
    public int TimeoutSeconds { get; set; }
    public int? LastSmokeTestExitCode { get; set; }
    public bool LastSmokeTestTimedOut { get; set; }
    public string ArgumentsTemplate { get; set; } = string.Empty;
}
