namespace SelriZa.UI.Models.Transfer;

public class TransferSelectionOptions
{
    public bool Documents { get; set; }
    public bool Downloads { get; set; }
    public bool Music { get; set; }
    public bool Photos { get; set; }
    public bool Videos { get; set; }
    public bool WhatsAppMedia { get; set; }
    public bool Contacts { get; set; }
    public bool UserApps { get; set; }

    public bool AnySelected => Photos || Videos || Music || Documents || Downloads || WhatsAppMedia || Contacts || UserApps;
}
