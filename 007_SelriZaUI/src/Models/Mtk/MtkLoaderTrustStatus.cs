namespace SelriZa.UI.Models.Mtk;

public enum MtkLoaderTrustStatus
{
    Unknown,
    Blocked,
    ManualTrusted,
    Revoked,
    Trusted,
    Untrusted
}
