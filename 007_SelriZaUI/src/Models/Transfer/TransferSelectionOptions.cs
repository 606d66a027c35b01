namespace SelriZa.UI.Models.Transfer;

public class TransferSelectionOptions
{
    public bool AnySelected { get; set; }
    public bool Documents { get; set; }
    public bool Downloads { get; set; }
    public bool Music { get; set; }
    public bool Photos { get; set; }
    public bool Videos { get; set; }
    public bool WhatsAppMedia { get; set; }
}
