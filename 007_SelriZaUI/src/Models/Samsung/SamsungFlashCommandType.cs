namespace SelriZa.UI.Models.Samsung;

public enum SamsungFlashCommandType
{
    FlashUserData,
    SendPit,
    RePartition,
    NandErase,
    ValidateDevice,
    ValidateFirmware,
    FlashBL,
    FlashAP,
    FlashCP,
    FlashCSC,
    AutoReboot,
    Finish
}
