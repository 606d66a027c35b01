using SelriZa.UI.Models.Mtk;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkLabVerificationService, the program's implementation.</summary>
public interface IMtkLabVerificationService
{
    MtkLabVerificationSession CreateSession(string operatorName, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineProfile? engineProfile, MtkEngineStatus engineStatus, MtkSafetyCheckResult safetyGate);
    MtkLabDeviceSnapshot CreateSnapshot(MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineStatus engineStatus, MtkSafetyCheckResult safetyGate);
    MtkLabVerificationResult RunReadOnlyTests(MtkLabVerificationSession session, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineProfile? engineProfile, MtkEngineStatus engineStatus, MtkSafetyCheckResult safetyGate, MtkValidationResult? matrixValidation, MtkOperationEligibilityResult eligibility);
    MtkLabVerificationResult RunDryRunSimulation(MtkLabVerificationSession session, MtkUnlockPlan unlockPlan, MtkUnlockPlan relockPlan, MtkOperationEligibilityResult unlockEligibility, MtkOperationEligibilityResult relockEligibility, MtkOperationResult? dryRunResult);
}
