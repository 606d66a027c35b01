namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashConfirmationSnapshot
{
    public string OperationId { get; set; } = string.Empty;
    public SamsungFlashSafetyChecklist? Checklist { get; set; }
}
