/*
 * Collects a hardware test's log, status and summary text from an Android device over adb, then
 * merges, validates and saves it locally with telemetry. ReadRemoteFiles can be called repeatedly:
 * it walks the resolver's candidate folders and reads each file kind with `cat` under a per-path
 * retry schedule. It remembers which path first yielded content, so later calls read that path
 * directly. Logcat lines passed to RecordLogcatFallbackLine are held until Complete, which merges
 * everything with a local mirror file, asks the validation service for a state, writes the text to
 * a folder chosen by that state and saves telemetry. Reported messages, retry trackers and the
 * hard-failure flag carry over between calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SelriZa.Android.Models;
using SelriZa.Android;
using SelriZa.Device.Interfaces;

namespace SelriZa.Android.Services
{
    public sealed class HardwareTestLogTransferCoordinator
    {
        /// <summary>
        /// Wait before the next read of a path after a soft miss or unclassified error, indexed by
        /// attempts made minus one: 500 ms after the 1st attempt and 1500 ms after the 3rd. After
        /// the 5th attempt MaxAttempts already blocks further reads.
        /// </summary>
        private static readonly TimeSpan[] RetryDelays =
        {
            TimeSpan.FromMilliseconds(500),
            TimeSpan.FromMilliseconds(1000),
            TimeSpan.FromMilliseconds(1500),
            TimeSpan.FromMilliseconds(2500),
            TimeSpan.FromMilliseconds(4000)
        };
        /// <summary>
        /// Per kind-and-path cap: once Attempts reaches it, ReadRemoteTextFileWithRetry returns an
        /// empty FileNotFound result without calling adb.
        /// </summary>
        private const int MaxAttempts = 5;

        private readonly IAdbCommandService _adb;
        private readonly Action<string> _log;
        private readonly HardwareTestDeviceLogPathResolver _pathResolver = new HardwareTestDeviceLogPathResolver();
        private readonly HardwareTestLogValidationService _validationService = new HardwareTestLogValidationService();
        private readonly HardwareTestTransferTelemetryService _telemetryService = new HardwareTestTransferTelemetryService();
        /// <summary>
        /// Messages already passed to the log callback, compared case-insensitively, so repeated
        /// ReadRemoteFiles calls do not repeat progress text.
        /// </summary>
        private readonly HashSet<string> _reportedMessages = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Trimmed logcat lines gathered between reads; MergeContent appends them after the
        /// summary.
        /// </summary>
        private readonly List<string> _fallbackLines = new();
        /// <summary>
        /// Keyed by file kind and remote path joined with '|', so the same path read as different
        /// kinds keeps separate counts.
        /// </summary>
        private readonly Dictionary<string, RetryTracker> _retryTrackers = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled in across all calls and written out by the telemetry service in Complete.
        /// </summary>
        private readonly HardwareTestRemoteReadTelemetry _telemetry = new();
        /// <summary>
        /// Each flag is set together with its _selected*Path once that kind has content, and stops
        /// the kind from being searched again in later calls.
        /// </summary>
        private bool _logRead;
        private bool _statusRead;
        private bool _summaryRead;
        /// <summary>
        /// First path that yielded log content; it is also stored as the telemetry's selected path.
        /// </summary>
        private string? _selectedRemotePath;
        private string? _selectedLogPath;
        private string? _selectedStatusPath;
        private string? _selectedSummaryPath;
        /// <summary>
        /// Set by the first hard adb failure. Nothing here clears it, so every later
        /// ReadRemoteFiles call skips the candidate search and relies only on direct reads of paths
        /// already selected.
        /// </summary>
        private bool _hardFailureDetected;

        public HardwareTestLogTransferCoordinator(IAdbCommandService adb, Action<string> log)
        {
            _adb = adb;
            _log = log;
        }

        /// <summary>
        /// Each call builds a fresh result. Paths found in an earlier call are re-read once without
        /// retry, then the candidates fill in any kind still missing. Content can come back empty
        /// when nothing was found or every tracker is still waiting for its next attempt time, so
        /// calling again later gives the retry schedule its chance.
        /// </summary>
        public HardwareTestLogTransferResult ReadRemoteFiles(string adbDeviceId, HardwareTestLogTransferSession session, CancellationToken cancellationToken = default)
        {
            ReportOnce("Donanim test log aktarimi hazirlaniyor...");
            ReportOnce("Cihazdaki log dosyasi bekleniyor...");

            var result = new HardwareTestLogTransferResult
            {
                State = HardwareTestLogTransferState.ReadingRemoteLog
            };

            // Selected paths go through ReadRemoteTextFileDirect because their trackers are
            // already Completed, and the retry path would return nothing for them.
            if (_selectedLogPath != null)
            {
                result.RemoteLogContent = FirstNonEmpty(result.RemoteLogContent, ReadRemoteTextFileDirect(adbDeviceId, _selectedLogPath));
            }
            if (_selectedStatusPath != null)
            {
                result.RemoteStatusContent = FirstNonEmpty(result.RemoteStatusContent, ReadRemoteTextFileDirect(adbDeviceId, _selectedStatusPath));
            }
            if (_selectedSummaryPath != null)
            {
                result.RemoteSummaryContent = FirstNonEmpty(result.RemoteSummaryContent, ReadRemoteTextFileDirect(adbDeviceId, _selectedSummaryPath));
            }

            // Each kind is taken from the first candidate whose read returns non-blank text, so
            // different kinds may come from different candidate folders.
            foreach (var candidate in _pathResolver.ResolveCandidates(session.SessionId))
            {
                // The folder is recorded before the stop checks, so the candidate at which a
                // cancel or hard failure is seen is still listed in telemetry.
                AddCandidateTelemetry(candidate);
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                if (_hardFailureDetected)
                {
                    break;
                }

                if (_selectedLogPath == null && !_logRead)
                {
                    var logRead = ReadRemoteTextFileWithRetry(adbDeviceId, "log", candidate.LogPath, "Log dosyasi okunuyor", cancellationToken);
                    result.RemoteLogContent = FirstNonEmpty(result.RemoteLogContent, logRead.Content);
                    if (!string.IsNullOrWhiteSpace(result.RemoteLogContent))
                    {
                        _logRead = true;
                        _selectedLogPath = candidate.LogPath;
                        // ??= keeps the first path ever selected, even if the log path changes on
                        // a later instance state.
                        _selectedRemotePath ??= candidate.LogPath;
                        _telemetry.SelectedRemotePath = _selectedRemotePath;
                    }
                }

                if (_selectedStatusPath == null && !_statusRead)
                {
                    var statusRead = ReadRemoteTextFileWithRetry(adbDeviceId, "status", candidate.StatusPath, "Status dosyasi kontrol ediliyor", cancellationToken);
                    result.RemoteStatusContent = FirstNonEmpty(result.RemoteStatusContent, statusRead.Content);
                    if (!string.IsNullOrWhiteSpace(result.RemoteStatusContent))
                    {
                        _statusRead = true;
                        _selectedStatusPath = candidate.StatusPath;
                        _telemetry.StatusFileRead = true;
                    }
                }

                if (_selectedSummaryPath == null && !_summaryRead)
                {
                    var summaryRead = ReadRemoteTextFileWithRetry(adbDeviceId, "summary", candidate.SummaryPath, "Summary dosyasi kontrol ediliyor", cancellationToken);
                    result.RemoteSummaryContent = FirstNonEmpty(result.RemoteSummaryContent, summaryRead.Content);
                    if (!string.IsNullOrWhiteSpace(result.RemoteSummaryContent))
                    {
                        _summaryRead = true;
                        _selectedSummaryPath = candidate.SummaryPath;
                        _telemetry.SummaryFileRead = true;
                    }
                }

                // Stops as soon as all three kinds have content; the remaining candidates are not
                // read and their trackers stay untouched.
                if (!string.IsNullOrWhiteSpace(result.RemoteLogContent) &&
                    !string.IsNullOrWhiteSpace(result.RemoteStatusContent) &&
                    !string.IsNullOrWhiteSpace(result.RemoteSummaryContent))
                {
                    break;
                }
            }

            if (!string.IsNullOrWhiteSpace(result.RemoteLogContent))
            {
                ReportOnce("Cihaz log dosyasi okundu.");
            }
            return result;
        }

        /// <summary>
        /// Blank lines are dropped; kept lines are trimmed here but not deduplicated until
        /// MergeContent.
        /// </summary>
        public void RecordLogcatFallbackLine(string line)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                _fallbackLines.Add(line.Trim());
            }
        }

        /// <summary>
        /// Only flags telemetry and reports progress; the fallback lines themselves arrive through
        /// RecordLogcatFallbackLine.
        /// </summary>
        public void MarkLogcatFallbackChecked()
        {
            _telemetry.LogcatFallbackUsed = true;
            ReportOnce("Logcat yedek kaynagi kontrol ediliyor...");
        }

        /// <summary>
        /// Runs the pipeline once: merge, validate, pick the final state, save locally, report,
        /// then save telemetry with the assembled result. Only a requested Cancelled or Failed is
        /// honoured; any other requested state is replaced by the validation's state. A failed
        /// local save leaves LocalPath null, but telemetry is still saved.
        /// </summary>
        public HardwareTestLogTransferResult Complete(
            HardwareTestLogTransferSession session,
            HardwareTestLogTransferState requestedState,
            string? remoteLogContent,
            string? remoteSummaryContent)
        {
            var content = MergeContent(session, remoteLogContent, remoteSummaryContent);
            var validation = _validationService.Validate(content);
            var finalState = ChooseFinalState(requestedState, validation);
            var localPath = SaveTransfer(session, finalState, content);
            var userMessage = BuildUserMessage(finalState, localPath);
            if (!string.IsNullOrWhiteSpace(userMessage))
            {
                ReportOnce(userMessage);
            }

            var transferResult = new HardwareTestLogTransferResult
            {
                State = finalState,
                Message = userMessage,
                LocalPath = localPath,
                RemoteLogContent = remoteLogContent,
                RemoteSummaryContent = remoteSummaryContent,
                MergedContent = content,
                Validation = validation
            };
            transferResult.TelemetryPath = _telemetryService.Save(session, transferResult, _telemetry);
            return transferResult;
        }

        /// <summary>
        /// Header lines come first, then the mirror file, remote log, prefixed summary and fallback
        /// lines. DeduplicateLines keeps the first copy of a repeated line, so text found in both
        /// the mirror and the remote log stays at the mirror's position.
        /// </summary>
        private string MergeContent(HardwareTestLogTransferSession session, string? remoteLogContent, string? remoteSummaryContent)
        {
            var lines = new List<string>
            {
                "# SelriZa Hardware Test Transfer",
                "# CreatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "# DeviceModel=" + SafeText(session.DeviceModel),
                "# DeviceSerial=" + SafeText(session.DeviceSerial),
                "# SessionId=" + SafeText(session.SessionId)
            };

            AddLines(lines, ReadMirrorContent(session.MirrorPath));
            AddLines(lines, remoteLogContent);
            // Summary lines gain the [TEST-OZET] tag, which the validation service counts as a
            // test line.
            AddLines(lines, remoteSummaryContent, "[TEST-OZET] ");
            AddLines(lines, string.Join(Environment.NewLine, _fallbackLines));
            return DeduplicateLines(lines);
        }

        /// <summary>
        /// Removes '\r', splits on '\n', trims and drops blank lines. The prefix is skipped for
        /// lines already starting with '[': with prefix "[TEST-OZET] ", "CPU PASS" becomes
        /// "[TEST-OZET] CPU PASS", while "[TEST] CPU PASS" stays as it is.
        /// </summary>
        private static void AddLines(List<string> target, string? content, string prefix = "")
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            foreach (var line in content.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                target.Add(string.IsNullOrWhiteSpace(prefix) || line.StartsWith("[", StringComparison.Ordinal)
                    ? line
                    : prefix + line);
            }
        }

        /// <summary>
        /// Comparison is ordinal and case-sensitive after TrimEnd only, so "PASS" and "pass" both
        /// stay. Each kept line is written with a trailing newline.
        /// </summary>
        private static string DeduplicateLines(IEnumerable<string> lines)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var builder = new StringBuilder();
            foreach (var line in lines)
            {
                var clean = line.TrimEnd();
                if (string.IsNullOrWhiteSpace(clean) || !seen.Add(clean))
                {
                    continue;
                }
                builder.AppendLine(clean);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Makes at most one adb read per call. Retries happen on later calls once NextAttemptAtUtc
        /// has passed; nothing waits here. Reads skipped because the tracker is completed, capped
        /// or too early report FileNotFound. Success and permission denied close the tracker. A
        /// missing file or unclassified error schedules another try. A hard adb state closes the
        /// tracker and stops the candidate search, and an exception closes only this tracker.
        /// </summary>
        private RemoteReadResult ReadRemoteTextFileWithRetry(string adbDeviceId, string fileKind, string remotePath, string uiMessagePrefix, CancellationToken cancellationToken)
        {
            var key = fileKind + "|" + remotePath;
            var tracker = GetRetryTracker(key);
            if (tracker.Completed || tracker.Attempts >= MaxAttempts || DateTime.UtcNow < tracker.NextAttemptAtUtc)
            {
                return RemoteReadResult.Empty(HardwareTestAdbReadState.FileNotFound);
            }

            // Attempts counts every read, while telemetry counts only repeats, so three reads of
            // one path add two retries.
            tracker.Attempts++;
            if (tracker.Attempts > 1)
            {
                _telemetry.RetryAttempts++;
            }
            // The message carries the attempt number, so ReportOnce lets each attempt's text
            // through once.
            ReportOnce($"{uiMessagePrefix}... Deneme {tracker.Attempts}/{MaxAttempts}");
            try
            {
                var output = _adb.ExecuteShellCommand(adbDeviceId, "cat " + QuoteShellArgument(remotePath));
                var state = ClassifyAdbOutput(output);
                AddAttemptTelemetry(fileKind, remotePath, tracker.Attempts, state, output);
                _telemetry.AdbState = state;
                if (state == HardwareTestAdbReadState.Success)
                {
                    tracker.Completed = true;
                    return new RemoteReadResult(output, state);
                }

                if (state == HardwareTestAdbReadState.FileNotFound)
                {
                    _telemetry.SoftMissCount++;
                    ScheduleNextAttempt(tracker);
                    return RemoteReadResult.Empty(state);
                }

                if (state == HardwareTestAdbReadState.PermissionDenied)
                {
                    AddWarning("Cihazdaki log dosyasina erisim izni sinirli.");
                    tracker.Completed = true;
                    return RemoteReadResult.Empty(state);
                }

                if (IsHardAdbFailure(state))
                {
                    tracker.Completed = true;
                    _hardFailureDetected = true;
                    _telemetry.HardFailureReason = ToUserFriendlyAdbMessage(state);
                    AddError(_telemetry.HardFailureReason);
                    ReportOnce(_telemetry.HardFailureReason);
                    return RemoteReadResult.Empty(state);
                }

                // Reached for UnknownError, which is rescheduled like a missing file instead of
                // stopping the search.
                ScheduleNextAttempt(tracker);
                return RemoteReadResult.Empty(state);
            }
            catch (Exception ex)
            {
                // An exception closes this tracker without setting _hardFailureDetected, so other
                // paths and kinds are still tried.
                tracker.Completed = true;
                _telemetry.AdbState = HardwareTestAdbReadState.UnknownError;
                _telemetry.HardFailureReason = ex.Message;
                AddAttemptTelemetry(fileKind, remotePath, tracker.Attempts, HardwareTestAdbReadState.UnknownError, ex.Message);
                AddError("Donanim test remote log okuma hatasi: " + ex.Message);
                return RemoteReadResult.Empty(HardwareTestAdbReadState.UnknownError);
            }
        }

        /// <summary>
        /// Single attempt with no tracker or telemetry; any classification other than Success, or
        /// any exception, yields an empty string.
        /// </summary>
        private string ReadRemoteTextFileDirect(string adbDeviceId, string remotePath)
        {
            try
            {
                var direct = _adb.ExecuteShellCommand(adbDeviceId, "cat " + QuoteShellArgument(remotePath));
                return ClassifyAdbOutput(direct) == HardwareTestAdbReadState.Success ? direct : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string QuoteShellArgument(string? value)
        {
            // Wraps the path in single quotes for the device shell and turns each embedded quote
            // into '\'' (close, escaped quote, reopen): a'b becomes 'a'\''b'. Null becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        private static HardwareTestAdbReadState ClassifyAdbOutput(string? output)
        {
            // Empty adb output is treated as a missing file, so an empty remote file never counts
            // as content.
            if (string.IsNullOrWhiteSpace(output))
            {
                return HardwareTestAdbReadState.FileNotFound;
            }

            // Matching is by substring over the first line of the output, where adb and cat report
            // errors, and the first rule in this order decides. "No such file" is checked before
            // everything else, so it stays a soft miss.
            // Output that matches no rule counts as Success and is returned as file content.
            var text = output.Trim().Split('\n')[0].Trim();
            if (text.Contains("No such file or directory", StringComparison.OrdinalIgnoreCase))
            {
                return HardwareTestAdbReadState.FileNotFound;
            }
            if (text.Contains("unauthorized", StringComparison.OrdinalIgnoreCase))
            {
                return HardwareTestAdbReadState.Unauthorized;
            }
            if (text.Contains("device offline", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("offline", StringComparison.OrdinalIgnoreCase))
            {
                return HardwareTestAdbReadState.DeviceOffline;
            }
            if (text.Contains("no devices", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("device not found", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("no device", StringComparison.OrdinalIgnoreCase))
            {
                return HardwareTestAdbReadState.NoDevice;
            }
            if (text.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                return HardwareTestAdbReadState.Timeout;
            }
            if (text.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
            {
                return HardwareTestAdbReadState.PermissionDenied;
            }
            if (text.StartsWith("error:", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("Exception", StringComparison.OrdinalIgnoreCase))
            {
                return HardwareTestAdbReadState.UnknownError;
            }
            return HardwareTestAdbReadState.Success;
        }

        /// <summary>
        /// Only these four states stop the whole candidate search; PermissionDenied and
        /// UnknownError affect just one path.
        /// </summary>
        private static bool IsHardAdbFailure(HardwareTestAdbReadState state)
        {
            return state is HardwareTestAdbReadState.Unauthorized
                or HardwareTestAdbReadState.DeviceOffline
                or HardwareTestAdbReadState.NoDevice
                or HardwareTestAdbReadState.Timeout;
        }

        /// <summary>
        /// Text shown to the user and stored in telemetry as the hard-failure reason.
        /// </summary>
        private static string ToUserFriendlyAdbMessage(HardwareTestAdbReadState state)
        {
            return state switch
            {
                HardwareTestAdbReadState.Unauthorized => "USB hata ayiklama izni telefonda onaylanmamis.",
                HardwareTestAdbReadState.NoDevice => "Telefon ADB baglantisi bulunamadi.",
                HardwareTestAdbReadState.DeviceOffline => "Telefon ADB baglantisi cevrimdisi gorunuyor.",
                HardwareTestAdbReadState.Timeout => "ADB yaniti zaman asimina ugradi.",
                HardwareTestAdbReadState.PermissionDenied => "Cihazdaki log dosyasina erisim izni sinirli.",
                _ => "ADB log okuma sirasinda beklenmeyen bir durum olustu."
            };
        }

        private RetryTracker GetRetryTracker(string key)
        {
            // A new key gets a tracker with no attempts, so its first read goes ahead immediately.
            if (!_retryTrackers.TryGetValue(key, out var tracker))
            {
                tracker = new RetryTracker();
                _retryTrackers[key] = tracker;
            }
            return tracker;
        }

        private static void ScheduleNextAttempt(RetryTracker tracker)
        {
            // Index is attempts minus one, capped at the last delay: after attempt 2 the next read
            // waits 1000 ms.
            var index = Math.Min(tracker.Attempts - 1, RetryDelays.Length - 1);
            tracker.NextAttemptAtUtc = DateTime.UtcNow.Add(RetryDelays[index]);
        }

        private void AddCandidateTelemetry(HardwareTestDeviceLogCandidate candidate)
        {
            // Folders are kept once each, compared case-insensitively, in the order first seen.
            if (!_telemetry.RemoteCandidates.Contains(candidate.Folder, StringComparer.OrdinalIgnoreCase))
            {
                _telemetry.RemoteCandidates.Add(candidate.Folder);
            }
        }

        private void AddAttemptTelemetry(string fileKind, string remotePath, int attempt, HardwareTestAdbReadState state, string? message)
        {
            _telemetry.Attempts.Add(new HardwareTestTransferAttempt
            {
                At = DateTime.Now,
                FileKind = fileKind,
                RemotePath = remotePath,
                Attempt = attempt,
                AdbState = state,
                Message = TrimTelemetryMessage(message)
            });
        }

        private void AddWarning(string message)
        {
            // Keeps each warning once, compared case-insensitively; AddError does the same for
            // errors.
            if (!_telemetry.WarningMessages.Contains(message, StringComparer.OrdinalIgnoreCase))
            {
                _telemetry.WarningMessages.Add(message);
            }
        }

        private void AddError(string message)
        {
            if (!_telemetry.ErrorMessages.Contains(message, StringComparer.OrdinalIgnoreCase))
            {
                _telemetry.ErrorMessages.Add(message);
            }
        }

        private static string TrimTelemetryMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return string.Empty;
            }
            var clean = message.Trim();
            // Caps stored adb output at 500 characters after trimming, so a successful cat of a
            // large file does not copy the whole file into every attempt record.
            return clean.Length <= 500 ? clean : clean.Substring(0, 500);
        }

        private string? SaveTransfer(HardwareTestLogTransferSession session, HardwareTestLogTransferState state, string content)
        {
            try
            {
                var folder = GetLocalFolder(state);
                Directory.CreateDirectory(folder);
                // Name combines a millisecond timestamp with sanitized model, serial and session
                // id. Any I/O error is logged and becomes a null path instead of failing Complete.
                var fileName = "hardware-test-" +
                               DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" +
                               MakeSafeFilePart(session.DeviceModel) + "-" +
                               MakeSafeFilePart(session.DeviceSerial) + "-" +
                               MakeSafeFilePart(session.SessionId) +
                               ".txt";
                var path = Path.Combine(folder, fileName);
                File.WriteAllText(path, content ?? string.Empty, Encoding.UTF8);
                return path;
            }
            catch (Exception ex)
            {
                _log?.Invoke("Donanim test transfer logu kaydedilemedi: " + ex.Message);
                return null;
            }
        }

        private static string GetLocalFolder(HardwareTestLogTransferState state)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "HardwareTestLogs");
            // Completed and CompletedWithWarnings share the Raw folder; Cancelled, Failed and
            // every other unlisted state go to FailedTransfers.
            return state switch
            {
                HardwareTestLogTransferState.Completed => Path.Combine(root, "Raw"),
                HardwareTestLogTransferState.CompletedWithWarnings => Path.Combine(root, "Raw"),
                HardwareTestLogTransferState.Partial => Path.Combine(root, "Partial"),
                _ => Path.Combine(root, "FailedTransfers")
            };
        }

        private static HardwareTestLogTransferState ChooseFinalState(HardwareTestLogTransferState requestedState, HardwareTestLogValidationResult validation)
        {
            // Example: a requested Cancelled with usable validation becomes Partial, and a
            // requested Completed whose validation is Failed ends as Failed.
            if (requestedState == HardwareTestLogTransferState.Cancelled)
            {
                return validation.IsUsable ? HardwareTestLogTransferState.Partial : HardwareTestLogTransferState.Cancelled;
            }
            if (requestedState == HardwareTestLogTransferState.Failed)
            {
                return validation.IsUsable ? HardwareTestLogTransferState.Partial : HardwareTestLogTransferState.Failed;
            }
            return validation.State;
        }

        private static string BuildUserMessage(HardwareTestLogTransferState state, string? localPath)
        {
            // The last arm covers unlisted states and gives no message when the save produced no
            // path.
            return state switch
            {
                HardwareTestLogTransferState.Completed => "Log transferi tamamlandi.",
                HardwareTestLogTransferState.CompletedWithWarnings => "Log transferi tamamlandi, ancak bazi marker'lar eksik olabilir.",
                HardwareTestLogTransferState.Partial => "Kismi log alindi, analiz edilebilir ama test tamamlanmamis olabilir.",
                HardwareTestLogTransferState.Failed => "Log transferi tamamlanamadi. Alinabilen teknik detaylar hata klasorune kaydedildi.",
                HardwareTestLogTransferState.Cancelled => "Log transferi iptal edildi.",
                _ => string.IsNullOrWhiteSpace(localPath) ? string.Empty : "Log transfer sonucu kaydedildi."
            };
        }

        private static string ReadMirrorContent(string? path)
        {
            try
            {
                // A missing path, a missing file or a read error all yield an empty string, which
                // AddLines then skips.
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                    ? File.ReadAllText(path, Encoding.UTF8)
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private void ReportOnce(string message)
        {
            // Blank messages and ones already reported are dropped; the callback may be null.
            if (string.IsNullOrWhiteSpace(message) || !_reportedMessages.Add(message))
            {
                return;
            }
            _log?.Invoke(message);
        }

        private static string FirstNonEmpty(string current, string? candidate)
        {
            // Keeps the current value unless it is blank and the candidate is not, so the first
            // non-blank read wins.
            return string.IsNullOrWhiteSpace(current) && !string.IsNullOrWhiteSpace(candidate) ? candidate : current;
        }

        private static string MakeSafeFilePart(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes '_', so "A/B" gives "A_B"; blank input
            // gives "unknown".
            var clean = new string(SafeText(value).Select(ch => Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray());
            return string.IsNullOrWhiteSpace(clean) ? "unknown" : clean;
        }

        private static string SafeText(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        }

        private sealed class RetryTracker
        {
            public int Attempts { get; set; }
            public bool Completed { get; set; }
            /// <summary>
            /// Starting at MinValue lets the first read of a new key go ahead at once.
            /// </summary>
            public DateTime NextAttemptAtUtc { get; set; } = DateTime.MinValue;
        }

        private sealed class RemoteReadResult
        {
            public RemoteReadResult(string content, HardwareTestAdbReadState state)
            {
                Content = content;
                State = state;
            }

            public string Content { get; }
            public HardwareTestAdbReadState State { get; }

            public static RemoteReadResult Empty(HardwareTestAdbReadState state)
            {
                return new RemoteReadResult(string.Empty, state);
            }
        }
    }
}
