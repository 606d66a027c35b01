namespace SelriZa.UI.Models.Mtk;

public class MtkLabProfileMatch
{
    public MtkLabProfileMatchType MatchType { get; set; } = new();
    public string Reason { get; set; } = string.Empty;
    public int Score { get; set; }
}
