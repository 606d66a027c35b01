namespace SelriZa.UI.Models.Mtk;

/// <summary>What one MTK unlock/relock run saw and did, saved as JSON by MtkReportService.</summary>
public class MtkReport
{
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public MtkDeviceInfo? Device { get; set; }
    public MtkSupportMatchResult? SupportMatch { get; set; }
    public MtkUnlockPlan? Plan { get; set; }
    public MtkOperationResult? Result { get; set; }
}
