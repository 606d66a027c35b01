namespace SelriZa.Backup.Services
{
    /// <summary>
    /// Builds the per-device backup folder under rootPath. Spaces in the device name become
    /// underscores, and a blank name falls back to a fixed folder name. CreateDirectory does
    /// nothing if the folder exists, so repeat backups of one device share it.
    /// </summary>
    public class BackupPathService
    {
        public string CreateDeviceBackupFolder(
            string rootPath,
            SelriZa.Core.Models.DeviceInfo deviceInfo)
        {
            string safeDeviceName =
                string.IsNullOrWhiteSpace(deviceInfo.DeviceName)
                ? "BilinmeyenCihaz"
                : deviceInfo.DeviceName.Replace(" ", "_");

            string newPath = System.IO.Path.Combine(rootPath, safeDeviceName);
            System.IO.Directory.CreateDirectory(newPath);

            return newPath;
        }
    }
}
