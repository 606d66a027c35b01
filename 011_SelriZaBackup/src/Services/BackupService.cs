/*
 * Copies files from an MTP media device into a local folder tree, with worker tasks draining one
 * shared queue. CopyFiles plans every target path up front, then starts ProcessQueue workers that
 * each connect a MediaDevice for the first file's DeviceId and download items until the queue
 * empties or cancellation is requested. Workers share counters, the progress throttle tick and
 * failure details through ref arguments. Connected devices sit in a locked set that
 * CancelActiveTransfers disconnects after the wait. Items left in the queue count as failed, then
 * a final forced progress report is sent and the BackupResult is built.
 */
using System.Collections.Concurrent;
using System.IO;
using MediaDevices;
using SelriZa.Backup.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.Backup.Services
{
    public class BackupService : IBackupService
    {
        /// <summary>
        /// Minimum gap in milliseconds between unforced progress events; forced reports and a
        /// report at completion ignore it.
        /// </summary>
        private const int ProgressUpdateIntervalMs = 250;
        /// <summary>
        /// Buffer size for each target FileStream, 1 MiB.
        /// </summary>
        private const int FileStreamBufferSize = 1024 * 1024;
        /// <summary>
        /// Guards _activeDevices, which workers add to and remove from concurrently while
        /// CancelActiveTransfers takes snapshots.
        /// </summary>
        private readonly object _activeDevicesLock = new();
        /// <summary>
        /// Devices currently connected by workers; held on the instance, so it is seen by every
        /// CopyFiles call made on this object.
        /// </summary>
        private readonly HashSet<MediaDevice> _activeDevices = new();

        /// <summary>
        /// One planned copy: the device-side source path, the unique local target chosen in
        /// advance, and the name shown in progress.
        /// </summary>
        private sealed class CopyWorkItem
        {
            public string SourcePath { get; set; } = string.Empty;
            public string TargetPath { get; set; } = string.Empty;
            public string FileName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Raised with (processed, total), where processed is copied plus failed plus skipped;
        /// raised on worker threads as well as on the calling thread.
        /// </summary>
        public event Action<int, int>? ProgressChanged;
        public event Action<BackupProgressInfo>? DetailedProgressChanged;

        public BackupResult CopyFiles(
            List<FileItemInfo> files,
            string targetRootPath)
        {
            // Runs without cancellation and with the default worker count.
            return CopyFiles(files, targetRootPath, null);
        }

        public BackupResult CopyFiles(
            List<FileItemInfo> files,
            string targetRootPath,
            CancellationToken? token)
        {
            return CopyFiles(files, targetRootPath, token, null);
        }

        /// <summary>
        /// Main overload: a null token means no cancellation, and a null maxParallelTransfers lets
        /// GetMaxDegreeOfParallelism pick the worker count.
        /// </summary>
        public BackupResult CopyFiles(
            List<FileItemInfo> files,
            string targetRootPath,
            CancellationToken? token,
            int? maxParallelTransfers)
        {
            var cancellationToken = token ?? CancellationToken.None;
            var result = new BackupResult();

            // A null or empty list counts as success with zero totals and returns before the
            // target folder is created.
            if (files == null || files.Count == 0)
            {
                result.Success = true;
                result.TotalFiles = 0;
                result.Message = "Kopyalanacak dosya bulunamadı.";
                return result;
            }

            // Created before the cancellation check, so the root folder exists even when the call
            // returns as cancelled.
            Directory.CreateDirectory(targetRootPath);

            result.TotalFiles = files.Count;
            result.Success = true;

            if (cancellationToken.IsCancellationRequested)
            {
                result.Success = false;
                result.Cancelled = true;
                result.Message = "Yedekleme kullanıcı tarafından durduruldu.";
                return result;
            }

            // The whole batch is downloaded from the device named by the first file's DeviceId;
            // the DeviceId of later files is not read. A null first element also ends here.
            var firstFile = files.FirstOrDefault();
            if (firstFile == null || string.IsNullOrWhiteSpace(firstFile.DeviceId))
            {
                result.Success = false;
                result.Message = "Cihaz bilgisi bulunamadı.";
                return result;
            }

            string deviceId = firstFile.DeviceId;
            // Planning runs on this thread before any worker starts: it creates target directories
            // and reserves unique target names, so workers never compete for a file name.
            var workItems = PrepareCopyWorkItems(files, targetRootPath);
            var queue = new ConcurrentQueue<CopyWorkItem>(workItems);

            int copiedFiles = 0;
            int failedFiles = 0;
            int skippedFiles = 0;
            // Environment.TickCount64 of the last emitted progress event, shared by all workers
            // for throttling.
            long lastProgressTick = 0;
            // Both are written by workers through ref; the first recorded value is kept.
            Exception? unexpectedException = null;
            string firstFailureDetails = string.Empty;

            try
            {
                // Example: 10 files, no limit and 8 processors give Min(Min(3, Max(2, 4)), 10) = 3
                // workers.
                int parallelism = GetMaxDegreeOfParallelism(workItems.Count, maxParallelTransfers);
                var workers = new List<Task>(parallelism);
                for (int i = 0; i < parallelism; i++)
                {
                    // The lambda captures these locals in one shared closure, so each worker's ref
                    // parameters refer to the same counters that CopyFiles reads after the wait.
                    // Passing the token to Task.Run means a worker not yet started when
                    // cancellation arrives never runs and ends as cancelled.
                    workers.Add(Task.Run(() => ProcessQueue(
                        queue,
                        deviceId,
                        workItems.Count,
                        cancellationToken,
                        ref copiedFiles,
                        ref failedFiles,
                        ref skippedFiles,
                        ref lastProgressTick,
                        ref unexpectedException,
                        ref firstFailureDetails), cancellationToken));
                }

                // WaitAll waits for every worker, then throws an AggregateException if any ended
                // faulted or cancelled.
                Task.WaitAll(workers.ToArray());
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(x => x is OperationCanceledException))
            {
                // Reached only when every inner exception is a cancellation; an aggregate holding
                // any other exception fails the filter and leaves CopyFiles after the finally
                // block.
                result.Success = false;
                result.Cancelled = true;
                result.Message = "Yedekleme kullanıcı tarafından durduruldu.";
            }
            catch (OperationCanceledException)
            {
                // Handles a cancellation that surfaces without an AggregateException wrapper.
                result.Success = false;
                result.Cancelled = true;
                result.Message = "Yedekleme kullanıcı tarafından durduruldu.";
            }
            finally
            {
                // Disconnects any device still in the active set, whether the wait ended normally
                // or by an exception.
                CancelActiveTransfers();
            }

            // Items no worker took, for example after cancellation or when no worker could find
            // the device, are counted as failed. Example: device missing with 10 items queued
            // gives FailedFiles 10 and CopiedFiles 0.
            while (queue.TryDequeue(out var leftoverItem))
            {
                Interlocked.Increment(ref failedFiles);
                ReportProgress(
                    workItems.Count,
                    Volatile.Read(ref copiedFiles),
                    Volatile.Read(ref failedFiles),
                    Volatile.Read(ref skippedFiles),
                    leftoverItem.FileName,
                    ref lastProgressTick,
                    force: false);
            }

            result.CopiedFiles = copiedFiles;
            result.FailedFiles = failedFiles;
            result.SkippedFiles = skippedFiles;
            result.ErrorDetails = firstFailureDetails;

            // Forced so listeners always get the final counts regardless of the throttle; it names
            // the last planned file.
            ReportProgress(
                result.TotalFiles,
                result.CopiedFiles,
                result.FailedFiles,
                result.SkippedFiles,
                workItems.LastOrDefault()?.FileName ?? string.Empty,
                ref lastProgressTick,
                force: true);

            // Cancellation overrides the counts: even if every file was copied, a requested
            // cancellation makes the result Cancelled and unsuccessful.
            if (result.Cancelled || cancellationToken.IsCancellationRequested)
            {
                result.Success = false;
                result.Cancelled = true;
                result.Message = "Yedekleme kullanıcı tarafından durduruldu.";
                return result;
            }

            // Only when nothing was copied and every item failed does a worker-level exception
            // supply ErrorDetails, and only if no per-file failure text was recorded; for a
            // missing device this is the message of the InvalidOperationException from
            // ProcessQueue.
            if (unexpectedException != null && result.CopiedFiles == 0 && result.FailedFiles == result.TotalFiles && string.IsNullOrWhiteSpace(result.ErrorDetails))
            {
                result.ErrorDetails = unexpectedException.Message;
            }

            // A worker-level exception fails the whole run only when nothing was copied and every
            // item failed; with partial success it is ignored and the counts decide.
            if (unexpectedException != null && result.CopiedFiles == 0 && result.FailedFiles == result.TotalFiles)
            {
                result.Success = false;
                result.Message = "Kopyalama sırasında beklenmeyen bir hata oluştu.";
                return result;
            }

            // Any single failed file makes Success false, though the message still reports the
            // totals.
            result.Success = result.FailedFiles == 0;
            result.Message =
                $"Kopyalama tamamlandı. Toplam: {result.TotalFiles}, " +
                $"Başarılı: {result.CopiedFiles}, Hatalı: {result.FailedFiles}";

            return result;
        }

        /// <summary>
        /// Worker loop: resolves and connects its own MediaDevice, registers it, then dequeues
        /// items until the queue is empty or cancellation is requested. Per-item errors are counted
        /// and the loop goes on; cancellation is rethrown so the task ends cancelled; other errors
        /// stop only this worker, leaving untaken items in the queue for other workers or the
        /// leftover pass in CopyFiles.
        /// </summary>
        private void ProcessQueue(
            ConcurrentQueue<CopyWorkItem> queue,
            string deviceId,
            int totalFiles,
            CancellationToken cancellationToken,
            ref int copiedFiles,
            ref int failedFiles,
            ref int skippedFiles,
            ref long lastProgressTick,
            ref Exception? unexpectedException,
            ref string firstFailureDetails)
        {
            // A worker started after cancellation returns without connecting.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            MediaDevice? device = null;

            try
            {
                device = CreateConnectedDevice(deviceId);
                if (device == null)
                {
                    // Records the missing device only if no earlier problem was stored; this
                    // worker then takes no items.
                    if (unexpectedException == null)
                    {
                        unexpectedException = new InvalidOperationException("MTP cihaz bulunamadı.");
                    }
                    return;
                }

                // Registered only after a successful lookup, so CancelActiveTransfers can
                // disconnect it.
                RegisterActiveDevice(device);

                // Cancellation is checked before dequeuing, so a stopping worker does not take an
                // item it would not process.
                while (!cancellationToken.IsCancellationRequested && queue.TryDequeue(out var item))
                {
                    try
                    {
                        // Forced so the current file name is announced at once, ignoring the
                        // throttle.
                        ReportProgress(
                            totalFiles,
                            Volatile.Read(ref copiedFiles),
                            Volatile.Read(ref failedFiles),
                            Volatile.Read(ref skippedFiles),
                            item.FileName,
                            ref lastProgressTick,
                            force: true);

                        // Reconnects if an earlier failed download left the device disconnected.
                        EnsureDeviceConnected(device);
                        DownloadFileWithRetry(device, item, cancellationToken);

                        Interlocked.Increment(ref copiedFiles);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // An error raised after cancellation was requested is turned into
                        // cancellation, so it is not counted as a failed file.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            throw new OperationCanceledException(cancellationToken);
                        }

                        Interlocked.Increment(ref failedFiles);
                        // Removes any partly written target so a failed file leaves nothing
                        // behind.
                        TryDeletePartialTarget(item.TargetPath);
                        // Only the first nonblank detail is kept, formatted as file name,
                        // exception type and message.
                        SetFirstFailureDetails(ref firstFailureDetails, $"{item.FileName}: {ex.GetType().Name} - {ex.Message}");
                    }

                    // Unforced, so throttled to one event per ProgressUpdateIntervalMs except at
                    // completion.
                    ReportProgress(
                        totalFiles,
                        Volatile.Read(ref copiedFiles),
                        Volatile.Read(ref failedFiles),
                        Volatile.Read(ref skippedFiles),
                        item.FileName,
                        ref lastProgressTick,
                        force: false);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Errors outside the per-item handler, such as Connect failing in
                // CreateConnectedDevice, end this worker; the first one is kept.
                if (unexpectedException == null)
                {
                    unexpectedException = ex;
                }
            }
            finally
            {
                // Unregistered before disconnecting; Disconnect errors are swallowed so they
                // cannot replace a cancellation in flight.
                UnregisterActiveDevice(device);

                if (device != null)
                {
                    try
                    {
                        if (device.IsConnected)
                        {
                            device.Disconnect();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps each file to a local target under targetRootPath, using RelativePath or, when that
        /// is blank, FileName. Directories are created here, and every target is made unique
        /// against both existing files and targets already planned in this batch.
        /// </summary>
        private static List<CopyWorkItem> PrepareCopyWorkItems(
            IEnumerable<FileItemInfo> files,
            string targetRootPath)
        {
            var workItems = new List<CopyWorkItem>();
            // Case-insensitive, matching Windows path rules. Example: two files both at DCIM\a.jpg
            // plan as DCIM\a.jpg and DCIM\a_1.jpg.
            var reservedTargetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var createdDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                string relativePath = string.IsNullOrWhiteSpace(file.RelativePath)
                    ? file.FileName
                    : file.RelativePath;

                // Leading backslashes are stripped because Path.Combine returns a rooted second
                // argument as is, which would drop targetRootPath.
                relativePath = relativePath.TrimStart('\\');

                string targetPath = Path.Combine(targetRootPath, relativePath);
                string? targetDir = Path.GetDirectoryName(targetPath);

                // Each distinct directory is created once per batch.
                if (!string.IsNullOrWhiteSpace(targetDir) && createdDirectories.Add(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                string safeTargetPath = GetUniqueFilePath(targetPath, reservedTargetPaths);

                workItems.Add(new CopyWorkItem
                {
                    SourcePath = file.FullPath,
                    TargetPath = safeTargetPath,
                    FileName = file.FileName
                });
            }

            return workItems;
        }

        /// <summary>
        /// Raises both progress events. Forced calls, and calls where processed has reached total,
        /// always emit and reset the tick; others emit only if at least ProgressUpdateIntervalMs
        /// has passed since the last emitted event.
        /// </summary>
        private void ReportProgress(
            int totalFiles,
            int copiedFiles,
            int failedFiles,
            int skippedFiles,
            string currentFileName,
            ref long lastProgressTick,
            bool force)
        {
            int processedFiles = copiedFiles + failedFiles + skippedFiles;
            long now = Environment.TickCount64;

            if (!force && processedFiles < totalFiles)
            {
                // Cheap read first, so most throttled calls skip the atomic exchange.
                long observedLastTick = Interlocked.Read(ref lastProgressTick);
                if (now - observedLastTick < ProgressUpdateIntervalMs)
                {
                    return;
                }

                // The exchange returns the tick another thread may have just stored, so of two
                // workers racing past the first check only the one that saw the older tick emits.
                // Example: tick 1000; worker A at 1300 emits and stores 1300; worker B at 1310
                // gets 1300 back, 10 < 250, and returns.
                observedLastTick = Interlocked.Exchange(ref lastProgressTick, now);
                if (now - observedLastTick < ProgressUpdateIntervalMs)
                {
                    return;
                }
            }
            else
            {
                // Forced reports also restart the interval, so the next unforced one waits.
                Interlocked.Exchange(ref lastProgressTick, now);
            }

            ProgressChanged?.Invoke(processedFiles, totalFiles);
            DetailedProgressChanged?.Invoke(new BackupProgressInfo
            {
                ProcessedFiles = processedFiles,
                TotalFiles = totalFiles,
                CopiedFiles = copiedFiles,
                FailedFiles = failedFiles,
                CurrentFileName = currentFileName ?? string.Empty
            });
        }

        /// <summary>
        /// Copies the set under the lock and disconnects outside it, so slow Disconnect calls do
        /// not block workers that are unregistering. Disconnect errors are ignored.
        /// </summary>
        private void CancelActiveTransfers()
        {
            MediaDevice[] activeDevices;
            lock (_activeDevicesLock)
            {
                activeDevices = _activeDevices.ToArray();
            }

            foreach (var device in activeDevices)
            {
                try
                {
                    if (device.IsConnected)
                    {
                        device.Disconnect();
                    }
                }
                catch
                {
                }
            }
        }

        private void RegisterActiveDevice(MediaDevice? device)
        {
            if (device == null)
            {
                return;
            }

            lock (_activeDevicesLock)
            {
                _activeDevices.Add(device);
            }
        }

        private void UnregisterActiveDevice(MediaDevice? device)
        {
            if (device == null)
            {
                return;
            }

            lock (_activeDevicesLock)
            {
                _activeDevices.Remove(device);
            }
        }

        /// <summary>
        /// Looks up the device by exact id, then by IsSameDeviceId; if neither matches but exactly
        /// one device is present, takes that one. Returns null when nothing matches, otherwise
        /// connects the device if needed.
        /// </summary>
        private static MediaDevice? CreateConnectedDevice(string deviceId)
        {
            var devices = MediaDevice.GetDevices().ToList();

            var device = devices.FirstOrDefault(x => x.DeviceId == deviceId)
                ?? devices.FirstOrDefault(x => IsSameDeviceId(x.DeviceId, deviceId));

            if (device == null && devices.Count == 1)
            {
                device = devices[0];
            }

            if (device == null)
            {
                return null;
            }

            if (!device.IsConnected)
            {
                device.Connect();
            }

            return device;
        }

        /// <summary>
        /// Loose match on normalized ids: equal, or either containing the other, ignoring case.
        /// </summary>
        private static bool IsSameDeviceId(string? first, string? second)
        {
            string a = NormalizeDeviceId(first);
            string b = NormalizeDeviceId(second);

            // Blank ids are rejected because every string contains the empty string and would
            // match anything.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            {
                return false;
            }

            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                || a.Contains(b, StringComparison.OrdinalIgnoreCase)
                || b.Contains(a, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes the \\?\ prefix and the characters #, &amp;, -, _ and space. Example: \\?\ab#c-d
        /// becomes abcd.
        /// </summary>
        private static string NormalizeDeviceId(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value
                .Replace(@"\\?\", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("#", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("&", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("_", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
        }

        private static void TryDeletePartialTarget(string targetPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(targetPath) && File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the first nonblank value; later and blank values are ignored.
        /// </summary>
        private static void SetFirstFailureDetails(ref string firstFailureDetails, string value)
        {
            if (!string.IsNullOrWhiteSpace(firstFailureDetails) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            firstFailureDetails = value;
        }

        private static void EnsureDeviceConnected(MediaDevice device)
        {
            if (!device.IsConnected)
            {
                device.Connect();
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, and FileShare.None keeps other handles out
        /// while the copy is written.
        /// </summary>
        private static FileStream CreateTargetStream(string targetPath)
        {
            return new FileStream(
                targetPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                FileStreamBufferSize,
                FileOptions.SequentialScan);
        }

        /// <summary>
        /// Up to three attempts. Before each attempt, cancellation is checked, the device is
        /// reconnected and any old target is removed. After a failure the partial target is deleted
        /// and the device disconnected, so the next attempt starts on a fresh connection, with 350
        /// ms between attempts. After the third failure the last exception is rethrown to
        /// ProcessQueue.
        /// </summary>
        private static void DownloadFileWithRetry(
            MediaDevice device,
            CopyWorkItem item,
            CancellationToken cancellationToken)
        {
            Exception? lastException = null;

            for (int attempt = 1; attempt <= 3; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    EnsureDeviceConnected(device);
                    TryDeletePartialTarget(item.TargetPath);

                    using var targetStream = CreateTargetStream(item.TargetPath);

                    device.DownloadFile(item.SourcePath, targetStream);
                    // Flushes buffered data before the using declaration disposes the stream.
                    targetStream.Flush();
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    TryDeletePartialTarget(item.TargetPath);

                    try
                    {
                        if (device.IsConnected)
                        {
                            device.Disconnect();
                        }
                    }
                    catch
                    {
                    }

                    if (attempt == 3)
                    {
                        break;
                    }

                    Thread.Sleep(350);
                }
            }

            throw lastException ?? new IOException("Dosya aktarimi tamamlanamadi.");
        }

        /// <summary>
        /// Three files or fewer always use one worker. An explicit limit is clamped to
        /// 1..fileCount: limit 8 with 5 files gives 5, and limit 0 gives 1. Otherwise the count is
        /// Min(3, Max(2, processors / 2)), capped by fileCount: 4 processors give 2, and 16 give 3.
        /// </summary>
        private static int GetMaxDegreeOfParallelism(int fileCount, int? maxParallelTransfers)
        {
            if (fileCount <= 3)
            {
                return 1;
            }

            if (maxParallelTransfers.HasValue)
            {
                return Math.Max(1, Math.Min(maxParallelTransfers.Value, fileCount));
            }

            int processorLimit = Math.Max(2, Environment.ProcessorCount / 2);
            return Math.Min(Math.Min(3, processorLimit), fileCount);
        }

        /// <summary>
        /// Returns originalPath if no file exists there and it is not yet reserved; otherwise tries
        /// name_1, name_2 and so on, reserving the first free one. Existence is checked at planning
        /// time only. Example: photo.jpg already on disk gives photo_1.jpg.
        /// </summary>
        private static string GetUniqueFilePath(string originalPath, HashSet<string> reservedPaths)
        {
            if (!File.Exists(originalPath) && reservedPaths.Add(originalPath))
            {
                return originalPath;
            }

            string directory = Path.GetDirectoryName(originalPath) ?? string.Empty;
            string fileName = Path.GetFileNameWithoutExtension(originalPath);
            string extension = Path.GetExtension(originalPath);

            int counter = 1;
            string newPath;

            do
            {
                newPath = Path.Combine(directory, $"{fileName}_{counter}{extension}");
                counter++;
            }
            while (File.Exists(newPath) || !reservedPaths.Add(newPath));

            return newPath;
        }
    }
}
