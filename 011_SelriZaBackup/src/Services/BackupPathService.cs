namespace SelriZa.Backup.Services
{
    /// <summary>
    /// Builds the per-device backup folder under rootPath. Spaces and characters not allowed in a
    /// file name become underscores, and a blank name, or one of dots only, falls back to a fixed
    /// folder name. CreateDirectory does nothing if the folder exists, so repeat backups of one
    /// device share it.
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

            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                safeDeviceName = safeDeviceName.Replace(c, '_');

            if (safeDeviceName.Trim('.').Length == 0)
                safeDeviceName = "BilinmeyenCihaz";

            string newPath = System.IO.Path.Combine(rootPath, safeDeviceName);
            System.IO.Directory.CreateDirectory(newPath);

            return newPath;
        }
    }
}
