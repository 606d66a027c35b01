namespace SelriZa.UI.Services.Firmware;

/// <summary>General Mobile firmware, searched like Tecno's on the shared firmware host.</summary>
public class GeneralMobileFirmwareSourceProvider() : TecnoFirmwareSourceProvider("General Mobile", "firmware.repairtofix.com");
