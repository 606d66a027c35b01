namespace SelriZa.UI.Models.Mtk;

public enum MtkLoaderSelectionStatus
{
    EngineMismatch,
    FoundCandidateButNotTrusted,
    HashMismatch,
    Missing,
    NoLoaderRequired,
    OperationMismatch,
    Ready
}
