namespace SelriZa.UI.Models.Mtk;

public class MtkLabVerificationSession
{
    public MtkCertificationStatus CertificationStatus { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public MtkLabDeviceSnapshot DeviceSnapshot { get; set; } = new();
    public MtkEngineProfile? EngineProfile { get; set; }
    public List<MtkLabEvidence> Evidence { get; set; } = new();
    public MtkLabRecommendation FinalRecommendation { get; set; } = new();
    public string FinalRecommendationMessage { get; set; } = string.Empty;
    public MtkLabVerificationStatus FinalStatus { get; set; } = new();
    public List<MtkLabNote> Notes { get; set; } = new();
    public string OperatorName { get; set; } = string.Empty;
    public string ReportPath { get; set; } = string.Empty;
    public string SessionId { get; set; } = Guid.NewGuid().ToString("N");
    public List<MtkLabVerificationStep> Steps { get; set; } = new();
    public MtkSupportProfile? SupportProfile { get; set; }
    public MtkSupportTier SupportTier { get; set; } = new();
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
