namespace SelriZa.Core.Enums;

public enum DeviceConnectionType
{
    Unknown,
    Adb,
    Mtp,
    AdbAndMtp,
    Afc,
    Apple
}
