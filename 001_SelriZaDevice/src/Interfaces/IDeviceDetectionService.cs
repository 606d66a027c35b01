using SelriZa.Core.Models;

namespace SelriZa.Device.Interfaces;

/// <summary>
/// Bilgisayara bağlı Android cihazları standart DeviceInfo modeline çevirir.
/// İlk fazda ADB cihaz tespiti yapılır.
/// </summary>
public interface IDeviceDetectionService
{
    /// <summary>
    /// Returns the combined ADB and MTP device list, with duplicate devices merged.
    /// </summary>
    List<DeviceInfo> GetConnectedDevices();
}
