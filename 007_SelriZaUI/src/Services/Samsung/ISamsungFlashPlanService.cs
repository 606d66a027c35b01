using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungFlashPlanService, the program's implementation.</summary>
public interface ISamsungFlashPlanService
{
    SamsungFlashPlan BuildPlan(SamsungFirmwarePackage package, SamsungAdvancedFlashOptions options);
}
