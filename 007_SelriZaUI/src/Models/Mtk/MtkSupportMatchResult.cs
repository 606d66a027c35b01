namespace SelriZa.UI.Models.Mtk;

public class MtkSupportMatchResult
{
    public bool CanStartRealOperation { get; set; }
    public MtkSupportMatchType MatchType { get; set; } = new();
    public MtkSupportProfile? Profile { get; set; }
    public MtkSupportStatus Status { get; set; } = new();
    public string UnlockDisabledReason { get; set; } = string.Empty;
}
