using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungFlashSafetyChecklistService, the program's implementation.</summary>
public interface ISamsungFlashSafetyChecklistService
{
    SamsungFlashSafetyChecklist BuildChecklist(SamsungDetectedDevice? device, SamsungFlashPlan plan, bool acknowledged);
    SamsungFlashConfirmationSnapshot BuildSnapshot(SamsungDetectedDevice? device, SamsungFlashPlan plan, SamsungFlashSafetyChecklist checklist, string? modelCode);
}
