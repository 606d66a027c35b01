/*
 * Lists images and videos from fixed messaging-app media folders on an MTP device. It covers both
 * the Android\media location and the top-level one, and lists the Sent subfolders as roots too. It
 * has no progress or cancellation. Each file's size is read through GetFileInfo, and a folder that
 * fails is silently skipped.
 */
using MediaDevices;
using SelriZa.Android.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.Android.Services;

public class AndroidWhatsAppService : IAndroidWhatsAppService
{
    private static readonly string[] AllowedExtensions =
    {
        ".jpg", ".jpeg", ".png", ".heic", ".webp", ".bmp",
        ".mp4", ".mov", ".3gp", ".mkv", ".avi", ".webm"
    };

    public List<FileItemInfo> GetWhatsAppMediaFiles(DeviceInfo deviceInfo)
    {
        var files = new List<FileItemInfo>();

        if (deviceInfo == null || string.IsNullOrWhiteSpace(deviceInfo.DeviceId))
        {
            return files;
        }

        var device = MediaDevice.GetDevices()
            .FirstOrDefault(x => x.DeviceId == deviceInfo.DeviceId);

        if (device == null)
        {
            return files;
        }

        try
        {
            device.Connect();

            // A root that does not exist makes ScanFolder's directory listing throw, and that is
            // swallowed there, so absent layouts cost nothing.
            var roots = new[]
            {
                @"\Internal storage\Android\media\com.whatsapp\WhatsApp\Media\WhatsApp Images",
                @"\Internal storage\Android\media\com.whatsapp\WhatsApp\Media\WhatsApp Images\Sent",
                @"\Internal storage\Android\media\com.whatsapp\WhatsApp\Media\WhatsApp Video",
                @"\Internal storage\Android\media\com.whatsapp\WhatsApp\Media\WhatsApp Video\Sent",
                @"\Internal storage\WhatsApp\Media\WhatsApp Images",
                @"\Internal storage\WhatsApp\Media\WhatsApp Images\Sent",
                @"\Internal storage\WhatsApp\Media\WhatsApp Video",
                @"\Internal storage\WhatsApp\Media\WhatsApp Video\Sent"
            };

            foreach (var root in roots)
            {
                // Each root is passed as its own base path, so RelativePath is measured from that
                // root.
                ScanFolder(device, root, root, files);
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            if (device.IsConnected)
            {
                device.Disconnect();
            }
        }

        return files;
    }

    private void ScanFolder(
        MediaDevice device,
        string currentPath,
        string basePath,
        List<FileItemInfo> files)
    {
        try
        {
            // Subfolders are walked before files. An exception anywhere here abandons the rest of
            // this folder, but the files already added stay.
            foreach (var folder in device.EnumerateDirectories(currentPath))
            {
                ScanFolder(device, folder, basePath, files);
            }

            foreach (var filePath in device.EnumerateFiles(currentPath))
            {
                var ext = Path.GetExtension(filePath);

                if (string.IsNullOrWhiteSpace(ext) ||
                    !AllowedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                files.Add(new FileItemInfo
                {
                    DeviceId = device.DeviceId,
                    FileName = Path.GetFileName(filePath),
                    FullPath = filePath,
                    RelativePath = filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
                        ? filePath.Substring(basePath.Length).TrimStart('\\')
                        : Path.GetFileName(filePath),
                    FileSize = GetFileSizeSafe(device, filePath),
                    Extension = ext
                });
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// The size comes from GetFileInfo cast to long. Any failure yields 0, so the file is still
    /// listed.
    /// </summary>
    private long GetFileSizeSafe(MediaDevice device, string filePath)
    {
        try
        {
            var info = device.GetFileInfo(filePath);
            return (long)info.Length;
        }
        catch
        {
            return 0;
        }
    }
}
