namespace SelriZa.UI.Models.Samsung;

public class HeimdallStagingResult
{
    public List<HeimdallStagedFile> Files { get; set; } = new();
    public List<string> FinalHeimdallCommandArguments { get; set; } = new();
    public string StagingPath { get; set; } = string.Empty;
    public bool DecompressOk { get; set; }
    public bool FinalSafetyGateOk { get; set; }
    public bool StagingOk { get; set; }
}
