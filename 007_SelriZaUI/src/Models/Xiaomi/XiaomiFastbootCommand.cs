namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootCommand
{
    public string ActionType { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public int Order { get; set; }
    public string Partition { get; set; } = string.Empty;
    public string RawCommand { get; set; } = string.Empty;
}
