namespace SelriZa.UI.Models.Mtk;

public class MtkImportExportResult
{
    public string BackupPath { get; set; } = string.Empty;
    public int BlockedCount { get; set; }
    public int CandidateCount { get; set; }
    public string Message { get; set; } = string.Empty;
    public int RecordCount { get; set; }
    public bool Success { get; set; }
    public int SupportedCount { get; set; }
}
