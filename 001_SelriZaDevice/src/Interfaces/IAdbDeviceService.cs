using SelriZa.Core.Models;

namespace SelriZa.Device.Interfaces;

/// <summary>
/// ADB üzerinden bağlı Android cihazlarını listeler.
/// </summary>
public interface IAdbDeviceService
{
    /// <summary>
    /// Returns one Android DeviceInfo for each adb device in "device" state.
    /// </summary>
    List<DeviceInfo> GetAdbDevices();
}
