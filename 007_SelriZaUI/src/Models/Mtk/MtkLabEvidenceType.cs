namespace SelriZa.UI.Models.Mtk;

public enum MtkLabEvidenceType
{
    DryRunPlanResult,
    ProfileTestResult,
    ReadOnlyTestResult,
    ReportFile
}
