namespace SelriZa.UI.Models.Samsung;

public class HeimdallStagingResult
{
    public List<HeimdallStagedFile> Files { get; set; } = new();
    public List<string> FinalHeimdallCommandArguments { get; set; } = new();
    public string StagingPath { get; set; } = string.Empty;
    public string DecompressOk { get; set; } = string.Empty;
    public string FinalSafetyGateOk { get; set; } = string.Empty;
    public string StagingOk { get; set; } = string.Empty;
}
