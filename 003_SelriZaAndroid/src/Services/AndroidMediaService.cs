/*
 * Collects photo or video files from an MTP device through the MediaDevices library, matching them
 * by file extension. GetMediaFiles finds the device by id and connects. It scans the preferred
 * folders that exist, and falls back to every top-level directory only if none of them existed. It
 * then sends a forced final progress report and disconnects in finally. ScanFolder recurses depth
 * first into one shared list. It carries the folder count and the last report tick by ref, so
 * ReportProgress throttles across the whole recursion. Cancellation is rethrown; most other errors
 * are swallowed, so partial results come back.
 */
using MediaDevices;
using SelriZa.Android.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.Android.Services;

public class AndroidMediaService : IAndroidMediaService
{
    /// <summary>
    /// Path.GetExtension returns the leading dot, so these entries include it. They are compared
    /// case-insensitively, so ".JPG" matches.
    /// </summary>
    private static readonly string[] PhotoExtensions =
    {
        ".jpg", ".jpeg", ".png", ".heic", ".webp", ".bmp"
    };

    private static readonly string[] VideoExtensions =
    {
        ".mp4", ".mov", ".3gp", ".mkv", ".avi", ".webm"
    };

    /// <summary>
    /// These are tried in order from the device root. If even one exists, the whole-device fallback
    /// is skipped.
    /// </summary>
    private static readonly string[] PreferredMediaFolders =
    {
        "\\DCIM",
        "\\Pictures",
        "\\Movies",
        "\\Download",
        "\\WhatsApp\\Media"
    };

    public List<FileItemInfo> GetPhotoFiles(DeviceInfo deviceInfo)
    {
        return GetPhotoFiles(deviceInfo, null, CancellationToken.None);
    }

    public List<FileItemInfo> GetVideoFiles(DeviceInfo deviceInfo)
    {
        return GetVideoFiles(deviceInfo, null, CancellationToken.None);
    }

    public List<FileItemInfo> GetPhotoFiles(
        DeviceInfo deviceInfo,
        Action<MediaScanProgress>? progressCallback,
        CancellationToken cancellationToken)
    {
        // The operation name only labels progress reports; it does not affect matching.
        return GetMediaFiles(deviceInfo, "Fotoğraf", PhotoExtensions, progressCallback, cancellationToken);
    }

    public List<FileItemInfo> GetVideoFiles(
        DeviceInfo deviceInfo,
        Action<MediaScanProgress>? progressCallback,
        CancellationToken cancellationToken)
    {
        return GetMediaFiles(deviceInfo, "Video", VideoExtensions, progressCallback, cancellationToken);
    }

    private List<FileItemInfo> GetMediaFiles(
        DeviceInfo deviceInfo,
        string operationName,
        string[] extensions,
        Action<MediaScanProgress>? progressCallback,
        CancellationToken cancellationToken)
    {
        var files = new List<FileItemInfo>();
        var scannedFolders = 0;
        var lastProgressTick = 0L;

        // With no device id, the method returns an empty list without enumerating MTP devices.
        if (deviceInfo == null || string.IsNullOrWhiteSpace(deviceInfo.DeviceId))
        {
            return files;
        }

        // This is an exact match, so DeviceInfo.DeviceId must hold the MTP device id. If no device
        // matches, the list is empty.
        var device = MediaDevice.GetDevices()
            .FirstOrDefault(x => x.DeviceId == deviceInfo.DeviceId);

        if (device == null)
        {
            return files;
        }

        try
        {
            device.Connect();

            // This is set as soon as a folder exists, even if scanning it finds nothing.
            var usedPreferredRoot = false;

            foreach (var preferredFolder in PreferredMediaFolders)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An error on one preferred folder is swallowed, and the loop moves on to the
                // next.
                try
                {
                    if (device.DirectoryExists(preferredFolder))
                    {
                        usedPreferredRoot = true;
                        ScanFolder(
                            device,
                            preferredFolder,
                            preferredFolder,
                            extensions,
                            files,
                            operationName,
                            progressCallback,
                            cancellationToken,
                            ref scannedFolders,
                            ref lastProgressTick);
                    }
                }
                catch
                {
                    // ignore
                }
            }

            if (!usedPreferredRoot)
            {
                IEnumerable<string> roots;

                try
                {
                    // If the top-level listing throws, the root itself is scanned as a single
                    // base.
                    roots = device.EnumerateDirectories("\\");
                }
                catch
                {
                    roots = new[] { "\\" };
                }

                foreach (var root in roots)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each top-level entry is its own base path, so RelativePath is measured from
                    // that entry.
                    ScanFolder(
                        device,
                        root,
                        root,
                        extensions,
                        files,
                        operationName,
                        progressCallback,
                        cancellationToken,
                        ref scannedFolders,
                        ref lastProgressTick);
                }
            }

            // The forced report ignores the 250 ms throttle, so the callback sees the final
            // counts. It is reached only when no exception escaped the scan.
            ReportProgress(
                operationName,
                "Tarama tamamlandı",
                scannedFolders,
                files.Count,
                progressCallback,
                ref lastProgressTick,
                force: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller. Any other failure ends the scan and returns what
            // was already collected.
            throw;
        }
        catch
        {
            // ignore
        }
        finally
        {
            // Both the IsConnected check and Disconnect are guarded, so a failure while
            // disconnecting cannot replace the result or the cancellation.
            try
            {
                if (device.IsConnected)
                {
                    try
                    {
                        device.Disconnect();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        return files;
    }

    private void ScanFolder(
        MediaDevice device,
        string currentPath,
        string basePath,
        string[] extensions,
        List<FileItemInfo> files,
        string operationName,
        Action<MediaScanProgress>? progressCallback,
        CancellationToken cancellationToken,
        ref int scannedFolders,
        ref long lastProgressTick)
    {
        // A folder is counted before its contents are listed. Subfolders are walked before this
        // folder's files, so the found-file count lags during deep trees.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            scannedFolders++;
            ReportProgress(
                operationName,
                currentPath,
                scannedFolders,
                files.Count,
                progressCallback,
                ref lastProgressTick,
                force: false);

            IEnumerable<string> subFolders;
            try
            {
                subFolders = device.EnumerateDirectories(currentPath);
            }
            catch
            {
                subFolders = Enumerable.Empty<string>();
            }

            foreach (var subFolder in subFolders)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // This is an ordinal, case-sensitive substring test on the full path, and it drops
                // the whole subtree. For example, "\Pictures\temporary" is skipped because it
                // contains "\temp".
                if (subFolder.Contains(@"\Android\data") ||
                    subFolder.Contains(@"\Android\obb") ||
                    subFolder.Contains(@"\.cache") ||
                    subFolder.Contains(@"\temp"))
                {
                    continue;
                }

                ScanFolder(
                    device,
                    subFolder,
                    basePath,
                    extensions,
                    files,
                    operationName,
                    progressCallback,
                    cancellationToken,
                    ref scannedFolders,
                    ref lastProgressTick);
            }

            IEnumerable<string> filePaths;
            try
            {
                filePaths = device.EnumerateFiles(currentPath);
            }
            catch
            {
                filePaths = Enumerable.Empty<string>();
            }

            foreach (var filePath in filePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var ext = Path.GetExtension(filePath);
                if (string.IsNullOrWhiteSpace(ext))
                {
                    continue;
                }

                if (!extensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // No size is read here. RelativePath strips the base: base "\DCIM" with
                // "\DCIM\Camera\a.jpg" gives "Camera\a.jpg". Without that prefix, only the file
                // name is used.
                files.Add(new FileItemInfo
                {
                    DeviceId = device.DeviceId,
                    FileName = Path.GetFileName(filePath),
                    FullPath = filePath,
                    RelativePath = filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
                        ? filePath.Substring(basePath.Length).TrimStart('\\')
                        : Path.GetFileName(filePath),
                    FileSize = 0,
                    Extension = ext
                });

                // A report after each match is still subject to the 250 ms throttle.
                ReportProgress(
                    operationName,
                    currentPath,
                    scannedFolders,
                    files.Count,
                    progressCallback,
                    ref lastProgressTick,
                    force: false);
            }
        }
        catch (OperationCanceledException)
        {
            // Any other exception abandons the rest of this folder's entries, but files already
            // added stay in the list.
            throw;
        }
        catch
        {
            // ignore
        }
    }

    private void ReportProgress(
        string operationName,
        string currentPath,
        int scannedFolders,
        int foundFiles,
        Action<MediaScanProgress>? progressCallback,
        ref long lastProgressTick,
        bool force)
    {
        // Reports are throttled to at most one every 250 ms unless forced. For example, with a
        // last tick of 1000, a call at 1200 is dropped and one at 1300 is sent. The tick advances
        // even when the callback is null.
        var now = Environment.TickCount64;

        if (!force && now - lastProgressTick < 250)
        {
            return;
        }

        lastProgressTick = now;

        if (progressCallback == null)
        {
            return;
        }

        progressCallback(new MediaScanProgress
        {
            OperationName = operationName,
            CurrentPath = currentPath,
            ScannedFolders = scannedFolders,
            FoundFiles = foundFiles
        });
    }
}
