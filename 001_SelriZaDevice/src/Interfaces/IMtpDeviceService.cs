using SelriZa.Core.Models;

namespace SelriZa.Device.Interfaces;

/// <summary>
/// Android ve Apple/MTP cihaz tespitini standart DeviceInfo modeline çevirir.
/// Uygulamanın ADB dışı bağlantı yolunu temsil eder.
/// </summary>
public interface IMtpDeviceService
{
    /// <summary>
    /// Returns one DeviceInfo per device key found through WPD scanning.
    /// </summary>
    List<DeviceInfo> GetMtpDevices();
}
