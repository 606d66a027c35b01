namespace SelriZa.UI.Models.Mtk;

public class MtkOperationResult
{
    public DateTime EndedAt { get; set; }
    public bool IsDryRun { get; set; }
    public List<MtkOperationLogEntry> Logs { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public MtkOperationType OperationType { get; set; } = new();
    public bool Success { get; set; }
}
