namespace SelriZa.UI.Models.Samsung;

public enum SamsungDeviceConnectionState
{
}
