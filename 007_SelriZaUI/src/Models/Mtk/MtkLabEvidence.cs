namespace SelriZa.UI.Models.Mtk;

public class MtkLabEvidence
{
    public DateTime CreatedAt { get; set; }
    public string Details { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public MtkLabEvidenceType Type { get; set; } = new();
}
