namespace SelriZa.UI.Models.Mtk;

public enum MtkSupportTier
{
    Tier0_Unknown,
    Tier1_DetectedOnly,
    Tier2_ReadInfoVerified,
    Tier3_DryRunVerified,
    Tier4_ExternalEngineReady,
    Tier5_ServiceSupported
}
