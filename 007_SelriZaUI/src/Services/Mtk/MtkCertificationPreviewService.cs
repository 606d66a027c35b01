/*
 * Builds a certification preview for an MTK support profile from the lab summary that the lab
 * result link service produces. It takes the current status and tier from the profile, falling
 * back to NotCertified and Tier0 when the profile is null. It takes the suggested tier from the
 * highest lab-recommended tier and maps that tier to a suggested certification status. It then
 * collects the reasons that block promotion and the next steps, and decides whether promotion is
 * allowed.
 */
using System.Linq;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkCertificationPreviewService : IMtkCertificationPreviewService
{
    public MtkCertificationPreview BuildPreview(MtkSupportProfile? profile, MtkLabSupportPreview labPreview)
    {
        var latest = labPreview.LastLabResult;
        var preview = new MtkCertificationPreview
        {
            CurrentCertificationStatus = profile?.CertificationStatus ?? MtkCertificationStatus.NotCertified,
            CurrentSupportTier = profile?.SupportTier ?? MtkSupportTier.Tier0_Unknown,
            SuggestedSupportTier = labPreview.HighestRecommendedTier,
            LinkedLabReportPath = latest?.ReportPath ?? string.Empty
        };

        // Tiers below Tier2, and any tier not listed, map to Candidate; Tier4 and Tier5 both map
        // to LabVerifiedExternalEngine.
        preview.SuggestedCertificationStatus = preview.SuggestedSupportTier switch
        {
            MtkSupportTier.Tier2_ReadInfoVerified => MtkCertificationStatus.LabVerifiedReadOnly,
            MtkSupportTier.Tier3_DryRunVerified => MtkCertificationStatus.LabVerifiedDryRun,
            MtkSupportTier.Tier4_ExternalEngineReady => MtkCertificationStatus.LabVerifiedExternalEngine,
            MtkSupportTier.Tier5_ServiceSupported => MtkCertificationStatus.LabVerifiedExternalEngine,
            _ => MtkCertificationStatus.Candidate
        };

        if (latest is null)
        {
            preview.CannotPromoteReasons.Add("Bagli lab raporu yok.");
        }

        // When latest is null the lifted comparison is false, so nothing is added here beyond the
        // missing-report reason above.
        if (latest?.BlockingReasons.Count > 0)
        {
            preview.CannotPromoteReasons.AddRange(latest.BlockingReasons);
        }

        if (labPreview.KnownIssues.Any(x => x.BlocksOperation))
        {
            preview.CannotPromoteReasons.Add("Blocking known issue var.");
        }

        if (profile?.RelockRiskLevel is MtkRiskLevel.High or MtkRiskLevel.Critical)
        {
            preview.RequiredNextSteps.Add("Relock destegi ayri risk incelemesi gerektirir.");
        }

        if (preview.SuggestedSupportTier == MtkSupportTier.Tier5_ServiceSupported)
        {
            preview.RequiredNextSteps.Add("Tier5 icin gercek kontrollu servis dogrulamasi gerekir.");
        }

        // Comparing to true makes a missing report count as not passed, so with no report all
        // three test steps are listed.
        if (latest?.HasReadOnlyPass != true)
        {
            preview.RequiredNextSteps.Add("Read-only lab testi tamamlanmali.");
        }

        if (latest?.HasDryRunPass != true)
        {
            preview.RequiredNextSteps.Add("DryRun plan testi tamamlanmali.");
        }

        if (latest?.HasProfilePass != true)
        {
            preview.RequiredNextSteps.Add("Profile test PASS olmali.");
        }

        // Only blocking reasons gate promotion; required next steps do not. The tier check
        // compares enum values: suggested Tier3 over current Tier2, with a report and no reasons,
        // gives true, while equal tiers give false.
        preview.CanPromote = preview.CannotPromoteReasons.Count == 0 &&
                             latest is not null &&
                             preview.SuggestedSupportTier > preview.CurrentSupportTier;

        return preview;
    }
}
