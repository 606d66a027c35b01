namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashConfirmationSnapshot
{
    public string OperationId { get; set; } = string.Empty;
    public SamsungFlashSafetyChecklist? Checklist { get; set; }
    public string ModelCode { get; set; } = string.Empty;
    public string DevicePnpId { get; set; } = string.Empty;
    public SamsungFlashRiskLevel RiskLevel { get; set; }
    public List<string> SelectedFiles { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string SelectedSlots { get; set; } = string.Empty;
}
