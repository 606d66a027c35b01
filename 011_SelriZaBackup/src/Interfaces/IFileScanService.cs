/*
 * Contract that lists a device's files for a given ScanType.
 */
using SelriZa.Core.Enums;
using SelriZa.Core.Models;

namespace SelriZa.Backup.Interfaces
{
    public interface IFileScanService
    {
        List<FileItemInfo> Scan(DeviceInfo deviceInfo, ScanType scanType);
    }
}
