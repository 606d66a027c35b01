namespace SelriZa.UI.Models.Mtk;

public class MtkLabVerificationResult
{
    public List<MtkLabEvidence> Evidence { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public MtkLabVerificationStatus Status { get; set; } = new();
    public List<MtkLabVerificationStep> Steps { get; set; } = new();
}
