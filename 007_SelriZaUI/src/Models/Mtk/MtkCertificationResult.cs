namespace SelriZa.UI.Models.Mtk;

public class MtkCertificationResult
{
    public bool CanPromoteToSupported { get; set; }
}
