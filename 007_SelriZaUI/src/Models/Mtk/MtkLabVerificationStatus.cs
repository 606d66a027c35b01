namespace SelriZa.UI.Models.Mtk;

public enum MtkLabVerificationStatus
{
    Failed,
    InProgress,
    PassedDryRun,
    PassedReadOnly,
    PassedStrict
}
