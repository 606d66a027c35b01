/*
 * Pushes a local backup folder back to a phone. For devices judged Apple, by platform or by marker
 * words in manufacturer, model, name or label, it only logs and hands the folder to
 * AppleMediaRestoreService. Otherwise it first imports a contacts.json through
 * AndroidContactService if one exists, then uploads the remaining files, minus a few system junk
 * names, over MTP, mirroring the folder layout under the device's first top-level directory.
 * RestoreFiles wraps RestoreBackup, keeping the last progress report and turning cancellation into
 * a Cancelled flag.
 */
using MediaDevices;
using System.IO;
using SelriZa.Android.Services;
using SelriZa.Apple.Services;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;

namespace SelriZa.Backup.Services
{
    public class RestoreService
    {
        private readonly Action<string> _log;
        private readonly AndroidContactService _androidContactService;
        private readonly AppleMediaRestoreService _appleMediaRestoreService;

        /// <summary>
        /// The same log delegate is passed to both platform services.
        /// </summary>
        public RestoreService(Action<string> log)
        {
            _log = log;
            _androidContactService = new AndroidContactService(log);
            _appleMediaRestoreService = new AppleMediaRestoreService(log);
        }

        /// <summary>
        /// Runs RestoreBackup and returns its last progress report; a cancellation comes back as
        /// Cancelled instead of an exception.
        /// </summary>
        public RestoreProgressInfo RestoreFiles(
            DeviceInfo device,
            string sourceFolder,
            Action<RestoreProgressInfo>? progress,
            CancellationToken cancellationToken)
        {
            // Returned unchanged only if RestoreBackup reports nothing; each report replaces it.
            var last = new RestoreProgressInfo { Message = "Geri yukleme tamamlandi", IsCompleted = true };
            try
            {
                RestoreBackup(device, sourceFolder, info => { last = info; progress?.Invoke(info); }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Marks whichever report came last; any other exception, including a missing
                // source folder, propagates.
                last.Cancelled = true;
            }

            return last;
        }

        public void RestoreBackup(
            DeviceInfo device,
            string sourceFolder,
            Action<RestoreProgressInfo>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Checked before the Apple hand-off, so a missing folder throws a plain Exception on
            // every platform.
            if (!Directory.Exists(sourceFolder))
            {
                throw new Exception("Secilen klasor bulunamadi.");
            }

            // The Apple path runs before any cancellation check and returns after one report,
            // without touching MTP.
            if (IsAppleRestoreTarget(device))
            {
                _log("Apple cihazda dogrudan otomatik medya yazma yapilmiyor.");
                _log("Apple Devices ile devam edin.");
                _log("Kaynak klasor: " + Path.GetFullPath(sourceFolder));
                var handOff = _appleMediaRestoreService.RestoreMedia(device, sourceFolder);
                progress?.Invoke(new RestoreProgressInfo { Message = handOff });
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Contacts are restored before media, whether or not any media files remain.
            bool contactsRestored = RestoreContactsIfExists(device, sourceFolder, progress);

            cancellationToken.ThrowIfCancellationRequested();

            var allFiles = Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories).ToList();
            // Every file ending in contacts.json is excluded from upload, not only the one
            // RestoreContactsIfExists imported.
            var files = allFiles
                .Where(x => !IsTrash(x))
                .Where(x => !IsContactBackupFile(x))
                .ToList();

            // Example: 12 files including one thumbs.db and one contacts.json give 10 to upload
            // and 2 skipped.
            int skippedCount = allFiles.Count - files.Count;

            _log($"Toplam medya dosyasi: {files.Count}");
            // With no files, this first report already has IsCompleted true at 100 percent; a
            // second completed report follows below.
            ReportProgress(
                progress,
                files.Count,
                processedFiles: 0,
                successCount: 0,
                failedCount: 0,
                skippedCount: skippedCount,
                currentFile: string.Empty,
                message: files.Count == 0 ? "Yuklenecek medya dosyasi hazirlaniyor..." : $"Toplam medya dosyasi: {files.Count}",
                isCompleted: files.Count == 0);

            if (files.Count == 0)
            {
                if (contactsRestored)
                {
                    _log("Ek medya dosyasi yok. Rehber geri yukleme tamamlandi.");
                }
                else
                {
                    _log("Yuklenecek dosya yok.");
                }

                ReportProgress(
                    progress,
                    files.Count,
                    processedFiles: 0,
                    successCount: 0,
                    failedCount: 0,
                    skippedCount: skippedCount,
                    currentFile: string.Empty,
                    message: "Geri yukleme tamamlandi",
                    isCompleted: true);

                return;
            }

            // May fall back to the first listed MTP device if the id is not found.
            var mtpDevice = ResolveDevice(device);

            if (mtpDevice == null)
            {
                _log("MTP cihaz bulunamadi.");
                ReportProgress(
                    progress,
                    files.Count,
                    processedFiles: 0,
                    successCount: 0,
                    failedCount: 0,
                    skippedCount: skippedCount,
                    currentFile: string.Empty,
                    message: "MTP cihaz bulunamadi.",
                    isCompleted: true);
                return;
            }

            // Connect is outside the try, so a failed connect never reaches the Disconnect in
            // finally.
            mtpDevice.Connect();

            int processedFiles = 0;
            int success = 0;
            int fail = 0;

            try
            {
                // Uploads go under the first directory the device lists at its root, keeping the
                // backup's relative layout.
                var root = mtpDevice.GetDirectories(@"\").FirstOrDefault();

                if (string.IsNullOrEmpty(root))
                {
                    _log("Telefon root bulunamadi.");
                    ReportProgress(
                        progress,
                        files.Count,
                        processedFiles,
                        success,
                        fail,
                        skippedCount,
                        currentFile: string.Empty,
                        message: "Telefon root bulunamadi.",
                        isCompleted: true);
                    return;
                }

                foreach (string file in files)
                {
                    // Checked per file outside the inner try, so cancellation is not caught as a
                    // file error and ends the loop through finally.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The relative path is the file path minus the sourceFolder prefix. Example:
                    // source C:\B and file C:\B\DCIM\a.jpg give DCIM\a.jpg, uploaded to
                    // root\DCIM\a.jpg.
                    string relativePath = file.Substring(sourceFolder.Length).TrimStart('\\');
                    bool uploaded = false;

                    ReportProgress(
                        progress,
                        files.Count,
                        processedFiles,
                        success,
                        fail,
                        skippedCount,
                        relativePath,
                        "Yukleniyor: " + relativePath,
                        false);

                    try
                    {
                        string targetPath = Path.Combine(root, relativePath);
                        string? targetDir = Path.GetDirectoryName(targetPath);

                        // Only the immediate parent directory is tested and created when missing.
                        if (!string.IsNullOrWhiteSpace(targetDir) && !mtpDevice.DirectoryExists(targetDir))
                        {
                            mtpDevice.CreateDirectory(targetDir);
                        }

                        using var stream = File.OpenRead(file);
                        mtpDevice.UploadFile(stream, targetPath);

                        success++;
                        uploaded = true;
                    }
                    catch (Exception ex)
                    {
                        // A failed upload is logged and counted, and the loop moves on to the next
                        // file.
                        fail++;
                        _log("Dosya yuklenemedi: " + relativePath + " - " + ex.Message);
                    }

                    // Counts failed as well as uploaded files, so Percent reaches 100 at the end.
                    processedFiles++;

                    ReportProgress(
                        progress,
                        files.Count,
                        processedFiles,
                        success,
                        fail,
                        skippedCount,
                        relativePath,
                        uploaded ? "Yuklendi: " + relativePath : "Islendi: " + relativePath,
                        false);
                }
            }
            finally
            {
                // Runs on normal end, on the missing-root return and on cancellation.
                mtpDevice.Disconnect();
            }

            // Final completed report, naming the last file's relative path.
            ReportProgress(
                progress,
                files.Count,
                processedFiles,
                success,
                fail,
                skippedCount,
                files.LastOrDefault() == null ? string.Empty : files.Last().Substring(sourceFolder.Length).TrimStart('\\'),
                "Geri yukleme tamamlandi",
                true);

            _log($"Android geri yukleme tamamlandi. Toplam: {files.Count}, Basarili: {success}, Hatali: {fail}, Atlanan: {skippedCount}");
        }

        /// <summary>
        /// Imports the first contacts.json found anywhere under sourceFolder through
        /// AndroidContactService, skipping Apple platforms. Returns true whenever a file was found,
        /// even if the import reported failure; its progress reports use a total of 0, so they show
        /// 0 percent.
        /// </summary>
        private bool RestoreContactsIfExists(
            DeviceInfo device,
            string sourceFolder,
            Action<RestoreProgressInfo>? progress)
        {
            if (device.Platform == DevicePlatform.Apple)
            {
                return false;
            }

            string? contactsPath = Directory
                .GetFiles(sourceFolder, "contacts.json", SearchOption.AllDirectories)
                .FirstOrDefault();

            if (string.IsNullOrWhiteSpace(contactsPath))
            {
                return false;
            }

            _log("Rehber yedegi bulundu. Telefona geri yukleniyor...");
            ReportProgress(
                progress,
                totalFiles: 0,
                processedFiles: 0,
                successCount: 0,
                failedCount: 0,
                skippedCount: 0,
                currentFile: "contacts.json",
                message: "Rehber restore basliyor: contacts.json",
                isCompleted: false);

            var result = _androidContactService.ImportContacts(device, contactsPath);
            _log(result.Message);
            ReportProgress(
                progress,
                totalFiles: 0,
                processedFiles: 0,
                successCount: result.Success ? 1 : 0,
                failedCount: result.Success ? 0 : 1,
                skippedCount: 0,
                currentFile: "contacts.json",
                message: result.Success ? "Rehber restore komutu gonderildi." : "Rehber restore uyarisi: " + result.Message,
                isCompleted: false);

            return true;
        }

        /// <summary>
        /// Does nothing without a callback. Negative counts clamp to 0 and Percent to 0..100; with
        /// total 0, Percent is 100 when completed, else 0. Math.Round rounds halves to even: 1 of 8
        /// is 12.5, giving 12; 3 of 8 is 37.5, giving 38.
        /// </summary>
        private static void ReportProgress(
            Action<RestoreProgressInfo>? progress,
            int totalFiles,
            int processedFiles,
            int successCount,
            int failedCount,
            int skippedCount,
            string currentFile,
            string message,
            bool isCompleted)
        {
            if (progress == null)
            {
                return;
            }

            int safeTotal = Math.Max(totalFiles, 0);
            int safeProcessed = Math.Max(processedFiles, 0);
            int percent = safeTotal == 0
                ? (isCompleted ? 100 : 0)
                : (int)Math.Round((double)safeProcessed / safeTotal * 100.0);

            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            progress(new RestoreProgressInfo
            {
                TotalFiles = safeTotal,
                ProcessedFiles = safeProcessed,
                RemainingFiles = Math.Max(safeTotal - safeProcessed, 0),
                CurrentFile = currentFile ?? string.Empty,
                Percent = percent,
                SuccessCount = Math.Max(successCount, 0),
                FailedCount = Math.Max(failedCount, 0),
                SkippedCount = Math.Max(skippedCount, 0),
                Message = message ?? string.Empty,
                IsCompleted = isCompleted
            });
        }

        /// <summary>
        /// Substring test on the whole lowercased path, so a folder whose name contains one of
        /// these names also excludes its files.
        /// </summary>
        private static bool IsTrash(string path)
        {
            string lower = path.ToLowerInvariant();

            return lower.Contains("thumbs.db")
                || lower.Contains(".ds_store")
                || lower.Contains("desktop.ini");
        }

        private static bool IsContactBackupFile(string path)
        {
            // Suffix match ignoring case, so a name like oldcontacts.json also matches.
            return path.EndsWith("contacts.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exact id match ignoring case; otherwise, or with a blank id, the first device listed, or
        /// null when none is present.
        /// </summary>
        private static MediaDevice? ResolveDevice(DeviceInfo device)
        {
            var devices = MediaDevice.GetDevices().ToList();

            if (!string.IsNullOrWhiteSpace(device.DeviceId))
            {
                var exact = devices.FirstOrDefault(x => string.Equals(x.DeviceId, device.DeviceId, StringComparison.OrdinalIgnoreCase));
                if (exact != null)
                {
                    return exact;
                }
            }

            return devices.FirstOrDefault();
        }

        /// <summary>
        /// Apple if the platform says so, or if manufacturer, model, name or selection label
        /// contains an Apple marker; null is never Apple.
        /// </summary>
        private static bool IsAppleRestoreTarget(DeviceInfo? device)
        {
            if (device == null) return false;
            if (device.Platform == DevicePlatform.Apple) return true;

            return ContainsAppleMarker(device.Manufacturer)
                || ContainsAppleMarker(device.Model)
                || ContainsAppleMarker(device.DeviceName)
                || ContainsAppleMarker(device.SelectionLabel);
        }

        /// <summary>
        /// Substring test on trimmed lowercase text, not a whole-word match.
        /// </summary>
        private static bool ContainsAppleMarker(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string normalized = value.Trim().ToLowerInvariant();
            return normalized.Contains("apple")
                || normalized.Contains("iphone")
                || normalized.Contains("ipad")
                || normalized.Contains("ios");
        }
    }
}
