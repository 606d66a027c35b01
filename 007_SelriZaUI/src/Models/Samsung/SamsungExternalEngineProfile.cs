namespace SelriZa.UI.Models.Samsung;

public class SamsungExternalEngineProfile
{
    public string BlArgumentName { get; set; } = string.Empty;
    public string ApArgumentName { get; set; } = string.Empty;
    public string CpArgumentName { get; set; } = string.Empty;
    public string HomeCscArgumentName { get; set; } = string.Empty;
    public bool SupportsArgumentList { get; set; }
    public bool UsesSeparateSlotArguments { get; set; }
    public string SlotArgumentPrefix { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public SamsungExternalEngineProfileType ProfileType { get; set; }
    public string SmokeTestArgument { get; set; } = string.Empty;
    public string EngineExecutablePath { get; set; } = string.Empty;
    public string VersionArgument { get; set; } = string.Empty;
    public string CscArgumentName { get; set; } = string.Empty;
    public string UserDataArgumentName { get; set; } = string.Empty;
    public bool RequiresSingleCommandLine { get; set; }
    public bool SupportsStdoutProgress { get; set; }
    public bool SupportsStderrProgress { get; set; }
    public bool SupportsHomeCsc { get; set; }
    public bool SupportsUserDataPreview { get; set; }
    public bool SupportsPitPreview { get; set; }
    public string Notes { get; set; } = string.Empty;
}
