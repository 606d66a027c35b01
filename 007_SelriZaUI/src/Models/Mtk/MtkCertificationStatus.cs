namespace SelriZa.UI.Models.Mtk;

public enum MtkCertificationStatus
{
    Candidate,
    CertifiedSupported,
    LabVerifiedDryRun,
    LabVerifiedExternalEngine,
    LabVerifiedReadOnly,
    NotCertified
}
