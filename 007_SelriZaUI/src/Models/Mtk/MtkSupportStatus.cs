namespace SelriZa.UI.Models.Mtk;

public enum MtkSupportStatus
{
    LoaderRequired,
    ResearchCandidate,
    RiskBlocked,
    Supported,
    Unsupported
}
