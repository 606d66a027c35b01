using MediaDevices;
using SelriZa.Apple.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Lists an iPhone's photos or videos over MTP (Windows Portable Devices): every DCIM folder under
/// the phone's storage is walked. A missing or disconnected phone gives an empty list.
/// </summary>
public class AppleMediaService : IAppleMediaService
{
    private static readonly string[] PhotoExtensions = [".jpg", ".jpeg", ".png", ".heic", ".gif"];
    private static readonly string[] VideoExtensions = [".mov", ".mp4", ".m4v"];

    public List<FileItemInfo> GetPhotoFiles(DeviceInfo deviceInfo) => GetPhotoFiles(deviceInfo, null, CancellationToken.None);

    public List<FileItemInfo> GetVideoFiles(DeviceInfo deviceInfo) => GetVideoFiles(deviceInfo, null, CancellationToken.None);

    public List<FileItemInfo> GetPhotoFiles(DeviceInfo deviceInfo, Action<MediaScanProgress>? progressCallback, CancellationToken cancellationToken)
        => GetMediaFiles(deviceInfo, "Fotoğraf", PhotoExtensions, progressCallback, cancellationToken);

    public List<FileItemInfo> GetVideoFiles(DeviceInfo deviceInfo, Action<MediaScanProgress>? progressCallback, CancellationToken cancellationToken)
        => GetMediaFiles(deviceInfo, "Video", VideoExtensions, progressCallback, cancellationToken);

    private static List<FileItemInfo> GetMediaFiles(DeviceInfo deviceInfo, string operationName, string[] extensions, Action<MediaScanProgress>? progressCallback, CancellationToken cancellationToken)
    {
        var files = new List<FileItemInfo>();
        var device = MediaDevice.GetDevices().FirstOrDefault(x => x.DeviceId == deviceInfo.DeviceId);
        if (device is null)
            return files;

        using (device)
        {
            device.Connect();
            var folders = 0;
            foreach (var storage in device.EnumerateDirectories("\\"))
            {
                var dcim = storage.TrimEnd('\\') + "\\DCIM";
                if (!device.DirectoryExists(dcim))
                    continue;
                foreach (var folder in new[] { dcim }.Concat(device.EnumerateDirectories(dcim, "*", SearchOption.AllDirectories)))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    folders++;
                    foreach (var path in device.EnumerateFiles(folder).Where(p => extensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase)))
                    {
                        var info = device.GetFileInfo(path);
                        files.Add(new FileItemInfo
                        {
                            DeviceId = deviceInfo.DeviceId,
                            FileName = Path.GetFileName(path),
                            FullPath = path,
                            RelativePath = path.Substring(dcim.Length).TrimStart('\\'),
                            FileSize = (long)info.Length,
                            Extension = Path.GetExtension(path).ToLowerInvariant()
                        });
                    }

                    progressCallback?.Invoke(new MediaScanProgress { OperationName = operationName, CurrentPath = folder, ScannedFolders = folders, FoundFiles = files.Count });
                }
            }

            device.Disconnect();
        }

        return files;
    }
}
