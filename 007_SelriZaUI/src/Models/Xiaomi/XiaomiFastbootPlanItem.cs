namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootPlanItem
{
    public string Action { get; set; } = string.Empty;
    public string Image { get; set; } = string.Empty;
    public int Order { get; set; }
    public string Partition { get; set; } = string.Empty;
    public string Policy { get; set; } = string.Empty;
    public string RawCommand { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string Risk { get; set; } = string.Empty;
    public bool Selected { get; set; }
    public string Type { get; set; } = string.Empty;
    public bool WillRun { get; set; }
}
