namespace SelriZa.UI.Models.Mtk;

public enum MtkLabRecommendation
{
    BlockAllOperations,
    BlockRiskyOperation,
    CandidateForTier5_ServiceSupported,
    KeepCandidate,
    KeepUnknown,
    PromoteToTier2_ReadInfoVerified,
    PromoteToTier3_DryRunVerified,
    PromoteToTier4_ProfileReady
}
