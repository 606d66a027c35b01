/*
 * Turns a lab verification session into one recommendation and a message. It first derives flags
 * from the session's steps, evidence, final status, engine profile and support profile. It then
 * tests them in a fixed priority order, and the first match wins: blocking failures and known
 * issues that block operation outrank everything, then relock risk, then the tier promotions from
 * Tier5 down to Tier2, then the keep-candidate and keep-unknown fallbacks.
 */
using System.Linq;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkLabRecommendationService : IMtkLabRecommendationService
{
    public MtkLabRecommendation BuildRecommendation(MtkLabVerificationSession session, out string message)
    {
        // A step counts only when it is marked blocking and ended Blocked or Failed; a
        // non-blocking Failed step or any Warning does not trigger the block branch.
        var blocking = session.Steps.Any(x => x.Blocking && x.Status is MtkLabStepStatus.Blocked or MtkLabStepStatus.Failed);
        var readOnly = session.Steps.Any(x => x.StepName.Contains("Read-only", StringComparison.OrdinalIgnoreCase)) || session.FinalStatus is MtkLabVerificationStatus.PassedReadOnly or MtkLabVerificationStatus.PassedDryRun;
        var dryRun = session.FinalStatus == MtkLabVerificationStatus.PassedDryRun || session.Evidence.Any(x => x.Type == MtkLabEvidenceType.DryRunPlanResult);
        var profileReady = session.EngineProfile != null && !string.IsNullOrWhiteSpace(session.EngineProfile.ProfileName);
        // Comparing with true turns a null support profile into false, so a session without a
        // profile carries no known-issue risk.
        var risk = session.SupportProfile?.KnownIssues.Any(x => x.BlocksOperation) == true;
        // With a null support profile the pattern test sees null and yields false, so relock risk
        // needs a profile.
        var relockRisk = session.SupportProfile?.RelockRiskLevel is MtkRiskLevel.High or MtkRiskLevel.Blocked;
        if (blocking || risk)
        {
            message = "Bloklayici read-only test veya known issue var. Gercek operasyonlar kapali kalmali.";
            return MtkLabRecommendation.BlockAllOperations;
        }
        if (relockRisk)
        {
            message = "Relock riski yuksek/bloklu. Unlock adayi ayrica degerlendirilebilir, relock bloklu kalmali.";
            return MtkLabRecommendation.BlockRiskyOperation;
        }
        // Order matters here: this branch must precede the Tier4 one. Example: with dry-run
        // evidence and a named profile but a certification other than CertifiedSupported, control
        // falls through to the Tier4 branch below.
        if (dryRun && profileReady && session.CertificationStatus == MtkCertificationStatus.CertifiedSupported)
        {
            message = "Tier5 icin aday olabilir; yine de gercek kontrollu servis dogrulamasi gerekir.";
            return MtkLabRecommendation.CandidateForTier5_ServiceSupported;
        }
        if (profileReady && dryRun)
        {
            message = "DryRun ve profile hazir. Tier4 ProfileReady adayi.";
            return MtkLabRecommendation.PromoteToTier4_ProfileReady;
        }
        if (dryRun)
        {
            message = "DryRun plani olustu. Tier3 DryRunVerified adayi.";
            return MtkLabRecommendation.PromoteToTier3_DryRunVerified;
        }
        if (readOnly)
        {
            message = "Read-only kontroller tamamlandi. Tier2 ReadInfoVerified adayi.";
            return MtkLabRecommendation.PromoteToTier2_ReadInfoVerified;
        }
        if (session.SupportProfile != null)
        {
            message = "Profil aday olarak kalmali; read-only kanitlar eksik.";
            return MtkLabRecommendation.KeepCandidate;
        }
        message = "Cihaz/profil bilinmiyor.";
        return MtkLabRecommendation.KeepUnknown;
    }
}
