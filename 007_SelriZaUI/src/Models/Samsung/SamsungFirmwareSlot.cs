namespace SelriZa.UI.Models.Samsung;

public enum SamsungFirmwareSlot
{
    BL,
    AP,
    CP,
    CSC,
    USERDATA
}
