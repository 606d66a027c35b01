using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungRecoveryReadinessService, the program's implementation.</summary>
public interface ISamsungRecoveryReadinessService
{
    SamsungRecoveryReadinessResult Build(string? errorCode);
}
