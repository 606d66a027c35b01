namespace SelriZa.UI.Services.Firmware;

/// <summary>Infinix firmware, searched like Tecno's on the shared firmware host.</summary>
public class InfinixFirmwareSourceProvider() : TecnoFirmwareSourceProvider("Infinix", "firmware.repairtofix.com");
