using System.Collections.Generic;
using SelriZa.Core.Models;

namespace SelriZa.Security.Interfaces
{
    /// <summary>
    /// The device is passed on every call, so no member depends on a previously selected device.
    /// </summary>
    public interface IVirusScanService
    {
        /// <summary>
        /// Cihaz üzerindeki şüpheli paketleri kontrol eder.
        /// </summary>
        List<string> GetSuspiciousPackages(DeviceInfo deviceInfo);
        
        /// <summary>
        /// Şüpheli bir paketi siler.
        /// </summary>
        OperationResult RemovePackage(DeviceInfo deviceInfo, string packageName);
    }
}
