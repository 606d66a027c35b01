namespace SelriZa.UI.Models.Samsung;

/// <summary>How the window runs heimdall: the tool, a PIT file to read instead of the phone's, and a timeout.</summary>
public class HeimdallCliEngineOptions
{
    public string ExecutablePath { get; set; } = string.Empty;
    public string PitPath { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 30;
}
