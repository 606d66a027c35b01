/*
 * Turns each output line of the native Samsung flash engine, either plain text or a one-line JSON
 * object, into three things: a UI log line, a progress-bar update, and fields on a
 * SamsungFlashExecutionResult. The final outcome comes from the engine's "result" object, or from
 * the process exit code when no such object arrived. Model codes are read from the BL/AP/CP/CSC
 * file names and checked against each other, and the flash timeout grows with the total package
 * size. The button handlers share one CancellationTokenSource, which BeginCancellableOperation
 * replaces before each cancellable run and the Cancel button signals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Threading;
using SelriZa.UI.Models.Samsung;
using SelriZa.UI.Services.Samsung;

namespace SelriZa.UI.Views.Samsung
{
    public partial class SamsungFirmwareFlashWindow : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Returns false when the line should stay out of the UI log. Blank lines are dropped.
        /// Stderr text gets a "[stderr] " prefix, and stdout text that is not brace-wrapped is
        /// shown trimmed. Brace-wrapped lines are parsed and routed on their "type" value; unknown
        /// and planning types return false.
        /// </summary>
        private static bool TryFormatNativeEngineUiLine(string line, bool isStdErr, out string displayLine)
        {
            displayLine = string.Empty;
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            if (isStdErr)
            {
                displayLine = "[stderr] " + trimmed;
                return true;
            }

            // This is only a shape check before parsing. A line such as "{abc}" passes it, makes
            // JsonDocument.Parse throw JsonException, and is then shown raw by the catch below.
            if (!trimmed.StartsWith("{", StringComparison.Ordinal) || !trimmed.EndsWith("}", StringComparison.Ordinal))
            {
                displayLine = trimmed;
                return true;
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                var type = ReadJsonString(root, "type");
                // The switch compares the type exactly, so "Stage" or "LOG" fall to default and
                // are hidden.
                switch (type)
                {
                    case "stage":
                        return TryFormatNativeStageLine(root, out displayLine);
                    case "log":
                        return TryFormatNativeLogLine(root, out displayLine);
                    case "pit-map":
                        displayLine = $"PIT okundu: {ReadJsonInt(root, "entryCount")} partition.";
                        return true;
                    case "odin-partition-transfer":
                        displayLine = $"{ReadJsonString(root, "slot")} -> {ReadJsonString(root, "partition")}: {ReadJsonString(root, "entry")}";
                        return true;
                    case "lz4-decompressed":
                        displayLine = $"LZ4 acildi: {ReadJsonString(root, "entryName")} ({FormatBytes(ReadJsonLong(root, "decompressedSize"))})";
                        return true;
                    case "nand-erase":
                        displayLine = "NAND Erase ACK alindi; yazma devam ediyor.";
                        return true;
                    case "result":
                        var code = ReadJsonString(root, "code");
                        displayLine = code + ": " + ReadJsonString(root, "message");
                        return true;
                    case "write-session":
                        displayLine = "Yazma oturumu acildi: " + FirstVisible(ReadJsonString(root, "deviceName"), ReadJsonString(root, "devicePath"));
                        return true;
                    // These planning and per-item records are hidden so the UI log shows stages
                    // and results rather than every planned entry.
                    case "transfer-plan":
                    case "transfer-plan-item":
                    case "write-core-item":
                        return false;
                    default:
                        return false;
                }
            }
            catch (JsonException)
            {
                displayLine = trimmed;
                return true;
            }
        }

        /// <summary>
        /// Maps a stage name, compared exactly, to a fixed Turkish line or to the engine's own
        /// message. Returns false for unlisted stages and for a SESSION_START whose message lacks
        /// the expected phrase, so the caller hides those lines.
        /// </summary>
        private static bool TryFormatNativeStageLine(JsonElement root, out string displayLine)
        {
            displayLine = string.Empty;
            var stage = ReadJsonString(root, "stage");
            var message = ReadJsonString(root, "message");
            switch (stage)
            {
                case "device":
                    displayLine = "Download Mode cihaz araniyor.";
                    return true;
                case "SESSION_START":
                    // Example: the message "Odin write session opened" gives the fixed line and
                    // true. Any other SESSION_START message leaves displayLine empty, so the next
                    // line returns false.
                    displayLine = message.Contains("Odin write session", StringComparison.OrdinalIgnoreCase)
                                  ? "Odin yazma oturumu basladi."
                                  : string.Empty;
                    return !string.IsNullOrWhiteSpace(displayLine);
                case "PIT_DOWNLOAD":
                    displayLine = "Cihaz PIT tablosu okunuyor.";
                    return true;
                case "PREPARE_BL":
                case "PREPARE_AP":
                case "PREPARE_CP":
                case "PREPARE_CSC":
                case "PREPARE_USERDATA":
                    // The PREPARE_* stages pass the engine message through unchanged, even when it
                    // is empty.
                    displayLine = message;
                    return true;
                case "WRITE_BL":
                case "WRITE_AP":
                case "WRITE_CP":
                case "WRITE_CSC":
                case "WRITE_USERDATA":
                    // Only the English phrase is swapped, ignoring case. Example: "AP write stage
                    // entered" becomes "AP yazma basladi", while a message without the phrase is
                    // shown as it is.
                    displayLine = message.Replace("write stage entered", "yazma basladi", StringComparison.OrdinalIgnoreCase);
                    return true;
                case "NAND_ERASE":
                    displayLine = "NAND Erase baslatiliyor.";
                    return true;
                case "FINISH":
                    displayLine = "Yazma bitiriliyor.";
                    return true;
                case "PASS":
                    displayLine = "PASS: " + message;
                    return true;
                case "FAIL":
                    displayLine = "FAIL: " + message;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The noise filter runs before the level check, so even an error-level message containing
        /// "file exists" is hidden. After the filter, warning and error levels get a prefix, other
        /// levels are shown only when they mention LZ4, and the rest return false.
        /// </summary>
        private static bool TryFormatNativeLogLine(JsonElement root, out string displayLine)
        {
            displayLine = string.Empty;
            var level = ReadJsonString(root, "level");
            var message = ReadJsonString(root, "message");
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            // Percentage lines are consumed by TryHandleNativeTransferProgress and drive the
            // progress bar, so they are kept out of the text log here. The other phrases are
            // engine status chatter that is filtered the same way.
            if (message.Contains("transfer %", StringComparison.OrdinalIgnoreCase) ||
                message.EndsWith(" LZ4 aciliyor.", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("file exists", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("No USB/write/protocol operation", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("TransferPlanCreated", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("No PIT/Re-Partition/NAND Erase confirmed", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(level, "warning", StringComparison.OrdinalIgnoreCase))
            {
                displayLine = "[UYARI] " + message;
                return true;
            }

            if (string.Equals(level, "error", StringComparison.OrdinalIgnoreCase))
            {
                displayLine = "[HATA] " + message;
                return true;
            }

            // Example: an info-level "AP LZ4 aciliyor." was already dropped by the " LZ4
            // aciliyor." filter above, but any other info message that mentions LZ4 reaches this
            // point and is shown.
            if (message.Contains("LZ4", StringComparison.OrdinalIgnoreCase))
            {
                displayLine = message;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only for a stdout JSON object of type "log", matched without regard to
        /// case, whose message fits NativeTransferProgressRegex. It then posts the partition name
        /// and percentage to the progress controls; every other line, stderr included, returns
        /// false.
        /// </summary>
        private bool TryHandleNativeTransferProgress(string line, bool isStdErr)
        {
            if (isStdErr)
            {
                return false;
            }

            var trimmed = line.Trim();
            if (!trimmed.StartsWith("{", StringComparison.Ordinal) || !trimmed.EndsWith("}", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                if (!string.Equals(ReadJsonString(root, "type"), "log", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var message = ReadJsonString(root, "message");
                var match = NativeTransferProgressRegex.Match(message);
                if (!match.Success)
                {
                    return false;
                }

                var partition = match.Groups["name"].Value.Trim();
                // If the "percent" group text is not a valid int, int.Parse throws and the catch
                // below returns false. A parsed value such as 130 is clamped to 100, and a
                // negative one to 0, so the progress bar stays in range.
                var percent = Math.Clamp(int.Parse(match.Groups["percent"].Value), 0, 100);
                PostNativeTransferProgress(partition, percent);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// BeginInvoke queues the update at Render priority and returns at once, so the caller is
        /// not blocked. The two controls are only touched on the window's dispatcher thread, as WPF
        /// requires.
        /// </summary>
        private void PostNativeTransferProgress(string partition, int percent)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, (Action)delegate
            {
                txtNativeTransferStatus.Text = $"{partition} yaziliyor: %{percent}";
                progressNativeTransfer.Value = percent;
            });
        }

        /// <summary>
        /// Caps the raw text for stdout and stderr at MaxNativeRawChars each. Once a stream is
        /// full, further lines are dropped silently. The line that crosses the limit is cut and
        /// followed by a truncation notice, so the stored text can exceed the limit by the length
        /// of that notice.
        /// </summary>
        private static void AppendNativeRawLine(SamsungFlashExecutionResult result, string line, bool isStdErr)
        {
            // Strings are immutable, so the selected property is read here and reassigned below
            // with the appended text.
            var target = isStdErr ? result.StderrRaw : result.StdoutRaw;
            if (target.Length >= MaxNativeRawChars)
            {
                return;
            }

            var lineWithNewline = line + Environment.NewLine;
            if (target.Length + lineWithNewline.Length > MaxNativeRawChars)
            {
                // Example: with a limit of 100 and 95 characters stored, a 10-character line plus
                // newline keeps only 5 characters, then adds a newline and the notice. The stored
                // length is now past 100, so every later line leaves at the first check.
                lineWithNewline = lineWithNewline.Substring(0, Math.Max(0, MaxNativeRawChars - target.Length)) +
                                  Environment.NewLine + "[SelriZa] Native log siniri nedeniyle devam kirpildi." +
                                  Environment.NewLine;
            }

            if (isStdErr)
            {
                result.StderrRaw = target + lineWithNewline;
            }
            else
            {
                result.StdoutRaw = target + lineWithNewline;
            }
        }

        /// <summary>
        /// Allows 5 minutes plus one per full 128 MiB of package files, clamped to 8–90 minutes.
        /// Integer division drops any remainder. Example: 3 GiB is 3072 MiB, and 3072 / 128 = 24,
        /// giving 29 minutes. 100 MiB gives 5, raised to 8. 12 GiB gives 101, lowered to 90.
        /// </summary>
        private static TimeSpan ResolveNativeFlashTimeout(SamsungFlashPlan plan)
        {
            var totalBytes = plan.Package.Files.Values.Sum(file => file.SizeBytes);
            var minutes = Math.Clamp(5 + (totalBytes / (128L * 1024 * 1024)), 8, 90);
            return TimeSpan.FromMinutes(minutes);
        }

        /// <summary>
        /// Updates the result from stdout JSON objects, comparing types without regard to case.
        /// Non-JSON lines are ignored and malformed JSON is swallowed, so this never fails on odd
        /// engine output.
        /// </summary>
        private static void ApplyNativeJsonLine(SamsungFlashExecutionResult result, string line)
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("{", StringComparison.Ordinal) || !trimmed.EndsWith("}", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                var type = ReadJsonString(root, "type");
                if (string.Equals(type, "stage", StringComparison.OrdinalIgnoreCase))
                {
                    // Each stage object overwrites this field, so it holds the latest stage
                    // reported, whatever its name, including FAIL.
                    result.LastSuccessfulStage = ReadJsonString(root, "stage");
                }
                else if (string.Equals(type, "nand-erase", StringComparison.OrdinalIgnoreCase) &&
                         ReadJsonBool(root, "acknowledged"))
                {
                    // An acknowledged NAND erase marks the device as changed. A later "result"
                    // object still overwrites this flag with the opposite of its success value.
                    result.NoDataWritten = false;
                }
                else if (string.Equals(type, "result", StringComparison.OrdinalIgnoreCase))
                {
                    // Setting LastEngineCode here also keeps ApplyNativeEngineResult from falling
                    // back to the exit code, unless the code read is blank.
                    result.Success = ReadJsonBool(root, "success");
                    result.LastEngineCode = ReadJsonString(root, "code");
                    result.LastEngineMessage = ReadJsonString(root, "message");
                    result.Message = result.LastEngineMessage;
                    result.NoDataWritten = !result.Success;
                    result.NoConfirmedPartitionWrite = !result.Success;
                }
            }
            catch (JsonException)
            {
            }
        }

        /// <summary>
        /// Settles the final outcome. If no result object supplied a non-blank code, exit code 0
        /// means PASS and any other exit code means PROCESS_EXITED_UNEXPECTEDLY. A failure then
        /// adds the message to Errors and sets both no-write flags. A success clears both flags,
        /// overriding anything ApplyNativeJsonLine left.
        /// </summary>
        private static void ApplyNativeEngineResult(SamsungFlashExecutionResult result)
        {
            if (string.IsNullOrWhiteSpace(result.LastEngineCode))
            {
                // Example: a result object with success true but a blank code still ends up here,
                // so a non-zero exit code turns the run into a failure.
                result.Success = result.ExitCode == 0;
                result.LastEngineCode = result.Success ? "PASS" : "PROCESS_EXITED_UNEXPECTEDLY";
                result.LastEngineMessage = result.Success
                    ? "Native Samsung engine PASS."
                    : "Native Samsung engine hata kodu ile bitti.";
                result.Message = result.LastEngineMessage;
            }

            if (!result.Success)
            {
                result.Errors.Add(result.LastEngineMessage);
                result.NoDataWritten = true;
                result.NoConfirmedPartitionWrite = true;
                return;
            }

            result.NoDataWritten = false;
            result.NoConfirmedPartitionWrite = false;
        }

        /// <summary>
        /// Counts only the BL, AP, CP and CSC slots; a package holding none of these four gives
        /// false.
        /// </summary>
        private static bool HasAtLeastOneSupportedFlashSlot(SamsungFlashPlan plan)
        {
            return plan.Package.GetFile(SamsungFirmwareSlot.BL) != null
                || plan.Package.GetFile(SamsungFirmwareSlot.AP) != null
                || plan.Package.GetFile(SamsungFirmwareSlot.CP) != null
                || plan.Package.GetFile(SamsungFirmwareSlot.CSC) != null;
        }

        /// <summary>
        /// Both the expert flag and a non-blank expert model code are needed; either one alone
        /// gives false.
        /// </summary>
        private static bool IsServiceRecoveryMode(SamsungFlashPlan plan)
        {
            return plan.Options.ExpertServiceMode && !string.IsNullOrWhiteSpace(plan.Options.ExpertModelCode);
        }

        /// <summary>
        /// Takes the first non-blank model in the dictionary's enumeration. The result is empty
        /// when no slot file exists or when no file name yields a code.
        /// </summary>
        private static string ResolveFirmwareModelCode(SamsungFlashPlan plan)
        {
            return GetFirmwareSlotModels(plan).Values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        }

        /// <summary>
        /// Returns an empty string when consistent, and otherwise a message listing each slot's
        /// model. One unreadable slot fails the check. Distinct codes are counted without regard to
        /// case, so "x123y" and "X123Y" agree. With no slot files at all the count is 0, which also
        /// fails as inconsistent.
        /// </summary>
        private static string ValidateFirmwareModelConsistency(SamsungFlashPlan plan)
        {
            var models = GetFirmwareSlotModels(plan);
            if (models.Any(x => string.IsNullOrWhiteSpace(x.Value)))
            {
                return "Firmware dosya adindan model kodu okunamadi: " + FormatSlotModels(models);
            }

            var distinctModels = models.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (distinctModels != 1)
            {
                return "Firmware slot model kodlari tutarsiz: " + FormatSlotModels(models);
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries three patterns from strict to loose, each looking for a letter, three digits and a
        /// letter. The first match wins, and an empty string is returned when none matches.
        /// Path.GetFileName keeps folder names from being matched.
        /// </summary>
        private static string ExtractFirmwareModelCode(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            var name = Path.GetFileName(fileName).ToUpperInvariant();
            // The first pattern needs the code to be followed by 2–10 letters and a digit.
            // Example: in "AP_X123YABC4.TAR", "X123Y" is followed by "ABC4", so it is returned.
            var anchored = Regex.Match(name, @"(?<model>[A-Z]\d{3}[A-Z])(?=[A-Z]{2,10}\d)", RegexOptions.IgnoreCase);
            if (anchored.Success)
            {
                return anchored.Groups["model"].Value.ToUpperInvariant();
            }

            // The second pattern takes a code standing alone between non-alphanumeric characters.
            // Example: "X123Y.TAR" matches here when the first pattern fails.
            var bounded = Regex.Match(name, @"(?<![A-Z0-9])(?<model>[A-Z]\d{3}[A-Z])(?![A-Z0-9])", RegexOptions.IgnoreCase);
            if (bounded.Success)
            {
                return bounded.Groups["model"].Value.ToUpperInvariant();
            }

            // The last pattern takes the first such sequence anywhere in the name, even inside a
            // longer token.
            var fallback = Regex.Match(name, @"(?<model>[A-Z]\d{3}[A-Z])", RegexOptions.IgnoreCase);
            return fallback.Success ? fallback.Groups["model"].Value.ToUpperInvariant() : string.Empty;
        }

        /// <summary>
        /// Has one entry per slot that has a file, in the order BL, AP, CP, CSC. A value is empty
        /// when the file name yields no model code.
        /// </summary>
        private static IReadOnlyDictionary<SamsungFirmwareSlot, string> GetFirmwareSlotModels(SamsungFlashPlan plan)
        {
            return new SamsungFirmwareSlot[]
                {
                    SamsungFirmwareSlot.BL,
                    SamsungFirmwareSlot.AP,
                    SamsungFirmwareSlot.CP,
                    SamsungFirmwareSlot.CSC
                }
                .Select(slot => new { Slot = slot, File = plan.Package.GetFile(slot) })
                .Where(x => x.File != null)
                .ToDictionary(x => x.Slot, x => ExtractFirmwareModelCode(x.File!.FileName));
        }

        /// <summary>
        /// Example output: "BL=X123Y, HOME_CSC=okunamadi". Empty codes are shown with the
        /// placeholder word.
        /// </summary>
        private static string FormatSlotModels(IReadOnlyDictionary<SamsungFirmwareSlot, string> models)
        {
            return string.Join(", ", models.Select(x => FormatSlotForModelLog(x.Key) + "=" + FirstVisible(x.Value, "okunamadi")));
        }

        /// <summary>
        /// The CSC slot is logged as HOME_CSC; every other slot uses its enum name.
        /// </summary>
        private static string FormatSlotForModelLog(SamsungFirmwareSlot slot)
        {
            return slot == SamsungFirmwareSlot.CSC ? "HOME_CSC" : slot.ToString();
        }

        /// <summary>
        /// Logs the overall model and each slot's model, with "-" for empty values. It checks
        /// nothing itself: the consistency and verified lines are written whatever the slot values
        /// are.
        /// </summary>
        private void AppendFirmwareModelValidationLog(SamsungFlashPlan plan)
        {
            var models = GetFirmwareSlotModels(plan);
            var firmwareModel = ResolveFirmwareModelCode(plan);
            AppendLog("Firmware model kodu: " + FirstVisible(firmwareModel, "-"));
            foreach (var item in models)
            {
                AppendLog(FormatSlotForModelLog(item.Key) + " model: " + FirstVisible(item.Value, "-"));
            }

            AppendLog("Model consistency: OK");
            AppendLog("Cihaz model kodu okunamadi; firmware model tutarliligina gore devam ediliyor.");
            AppendLog("Firmware model dogrulandi: " + FirstVisible(firmwareModel, "-"));
        }

        /// <summary>
        /// Never throws; every outcome becomes a status string. A missing manifest file, a missing
        /// property, and a read or parse exception each give their own text. A non-string property
        /// makes GetString throw, which lands in the catch, and a JSON null gives an empty string.
        /// </summary>
        private static string ReadPublicPackageIntegrityStatus()
        {
            try
            {
                var manifestPath = Path.Combine(AppContext.BaseDirectory, "SamsungFlashEngineIntegrity.json");
                if (!File.Exists(manifestPath))
                {
                    return "ManifestNotRequiredForHeimdall";
                }

                using var stream = File.OpenRead(manifestPath);
                using var document = JsonDocument.Parse(stream);
                return document.RootElement.TryGetProperty("PublicPackageIntegrityStatus", out var status)
                    ? status.GetString() ?? string.Empty
                    : "Manifest status alani yok";
            }
            catch (Exception ex)
            {
                return "Manifest okunamadi: " + ex.Message;
            }
        }

        /// <summary>
        /// Works even when nothing is running, because the ?. skips a source that was never
        /// created. The timestamp, the USER_ABORT readiness view and the log line are updated in
        /// every case.
        /// </summary>
        private void BtnCancelExecution_Click(object sender, RoutedEventArgs e)
        {
            _lastCancelRequestedAt = DateTime.Now;
            _executionCancellation?.Cancel();
            RenderRecoveryReadiness("USER_ABORT");
            AppendLog("Cancel istegi gonderildi. Islem kullanici tarafindan iptal edildi.");
        }

        /// <summary>
        /// These buttons only feed a fixed code to SimulateRecovery. Both the PIT and the user-data
        /// buttons use UNSUPPORTED_RISKY_OPTION.
        /// </summary>
        private void BtnSimDeviceNotFound_Click(object sender, RoutedEventArgs e) { SimulateRecovery("DEVICE_NOT_FOUND"); }
        private void BtnSimApMissing_Click(object sender, RoutedEventArgs e) { SimulateRecovery("AP_MISSING"); }
        private void BtnSimPitSelected_Click(object sender, RoutedEventArgs e) { SimulateRecovery("UNSUPPORTED_RISKY_OPTION"); }
        private void BtnSimUserData_Click(object sender, RoutedEventArgs e) { SimulateRecovery("UNSUPPORTED_RISKY_OPTION"); }
        private void BtnSimTimeout_Click(object sender, RoutedEventArgs e) { SimulateRecovery("PROCESS_TIMEOUT"); }
        private void BtnSimUserCancel_Click(object sender, RoutedEventArgs e) { SimulateRecovery("USER_ABORT"); }
        private void BtnSimWriteDisabled_Click(object sender, RoutedEventArgs e) { SimulateRecovery("FLASH_DISABLED_IN_PREVIEW"); }

        /// <summary>
        /// Renders the readiness view for the given code and logs it. No engine or adapter is
        /// called.
        /// </summary>
        private void SimulateRecovery(string errorCode)
        {
            RenderRecoveryReadiness(errorCode);
            AppendLog("Recovery simulasyonu: " + errorCode + ". Gercek write/flash yapilmadi.");
        }

        /// <summary>
        /// Disposes the previous source, creates a new one and clears the last cancel time. It must
        /// run before a handler reads _executionCancellation!.Token, so the Cancel button then
        /// targets the new operation.
        /// </summary>
        private void BeginCancellableOperation()
        {
            _executionCancellation?.Dispose();
            _executionCancellation = new CancellationTokenSource();
            _lastCancelRequestedAt = null;
        }

        /// <summary>
        /// Closing the dialog without OK leaves the current package untouched; otherwise the
        /// analyzer's package replaces it and its validation is shown.
        /// </summary>
        private void BtnSelectFirmwareFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.Description = "Samsung firmware klasorunu secin";
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var result = _analyzer.AnalyzeFolder(dialog.SelectedPath);
            ApplyPackage(result.Package);
            WriteValidationResult(result, "Firmware klasoru analiz edildi.");
        }

        /// <summary>
        /// Manual slot overrides are applied before the content analysis. That analysis runs
        /// without a cancellation token. Only archives whose MD5 was checked and found invalid add
        /// a blocking error; unchecked archives add nothing.
        /// </summary>
        private async void BtnValidateFirmware_Click(object sender, RoutedEventArgs e)
        {
            var result = _analyzer.AnalyzeFiles(GetSelectedPaths());
            ApplyManualSlotOverrides(result);
            await AnalyzeFirmwareContentAsync(result.Package, CancellationToken.None);
            foreach (var failed in _lastArchiveAnalyses.Where(x => x.Md5.WasChecked && !x.Md5.IsValid))
                result.BlockingErrors.Add($"{failed.Slot} MD5 dogrulamasi basarisiz.");
            WriteValidationResult(result, "Firmware kontrolu tamamlandi.");
        }

        private async void BtnBuildPlan_Click(object sender, RoutedEventArgs e)
        {
            // Passes false where the dry-run handler passes true.
            await BuildAndRenderPlanAsync(false);
        }

        private async void BtnStartDryRun_Click(object sender, RoutedEventArgs e)
        {
            // A null plan ends the handler before any cancellation source is created or the
            // adapter is called.
            var plan = await BuildAndRenderPlanAsync(true);
            if (plan == null)
            {
                return;
            }

            BeginCancellableOperation();
            // The request bundles the selected device, the plan and the last commands,
            // confirmation snapshot and external command preview, with the engine type fixed to
            // DryRun.
            var request = new SamsungFlashExecutionRequest
            {
                SelectedDevice = _selectedDetectedDevice,
                FlashPlan = plan,
                Commands = _lastCommands,
                EngineType = SamsungFlashEngineType.DryRun,
                ConfirmationSnapshot = _lastSnapshot,
                ExternalCommandPreview = _lastExternalCommandPreview,
                CreatedAt = DateTime.Now
            };

            // The token comes from the source BeginCancellableOperation just created, so the
            // Cancel button can reach this run.
            var result = await _flashEngineAdapter.ExecuteAsync(request, _executionCancellation!.Token);
            _lastExecutionResult = result;
            AppendLog(result.Message);
            await SaveOperationLogAsync(result, SamsungFlashEngineType.DryRun);
            // The icon follows result.Success: information on success, a warning otherwise.
            MessageBox.Show(this, result.Message, "Samsung Dry Run", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private async void BtnCreateSamsungRootPackage_Click(object sender, RoutedEventArgs e)
        {
            // An AP path that is missing or blank stops the handler with a warning before any
            // confirmation or build.
            if (!_slotPaths.TryGetValue(SamsungFirmwareSlot.AP, out var apPath) || string.IsNullOrWhiteSpace(apPath))
            {
                MessageBox.Show(this, "Root dosyasi olusturmak icin AP dosyasi secilmeli.", "Samsung Root Dosyasi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(this,
                "Samsung root dosyasi yalnizca kullanicinin sectigi AP firmware paketinden uretilir.\n\n" +
                "- Cihaza otomatik yazma yapilmaz.\n" +
                "- Bootloader/OEM Unlock/KNOX sorumlulugu kullaniciya aittir.\n" +
                "- FRP/KG/RMM bypass islemi yapilmaz.\n\n" +
                "Root dosyasi olusturma akisi baslatilsin mi?",
                "Samsung Root Dosyasi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // The new cancellation source is created only after the user confirms, so a declined
            // prompt leaves the previous source in place.
            BeginCancellableOperation();
            try
            {
                AppendLog("Samsung root dosyasi olusturma basladi.");
                var result = await _rootPackageBuilder.BuildAsync(apPath, _executionCancellation!.Token);
                // Every candidate entry is logged, then the chosen entry and extracted path when
                // they are non-blank, then all warnings and errors, and finally either the output
                // path on success or the message on failure.
                foreach (var candidate in result.CandidateEntries)
                {
                    AppendLog("Root aday imaj: " + candidate);
                }

                if (!string.IsNullOrWhiteSpace(result.SelectedEntryName))
                {
                    AppendLog("Secilen root imaji: " + result.SelectedEntryName);
                }
                if (!string.IsNullOrWhiteSpace(result.ExtractedImagePath))
                {
                    AppendLog("Root imaji PC'ye cikarildi: " + result.ExtractedImagePath);
                }
                foreach (var warning in result.Warnings)
                {
                    AppendLog("[UYARI] " + warning);
                }
                foreach (var error in result.Errors)
                {
                    AppendLog("[HATA] " + error);
                }
                if (result.Success)
                {
                    AppendLog("Root dosyasi hazir: " + result.OutputPackagePath);
                }
                else
                {
                    AppendLog(result.Message);
                }

                MessageBox.Show(this, result.Message, "Samsung Root Dosyasi", MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged; unlike other exceptions, it shows no message box.
                AppendLog("Samsung root dosyasi olusturma iptal edildi.");
            }
            catch (Exception ex)
            {
                AppendLog("[HATA] Samsung root dosyasi olusturulamadi: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Samsung Root Dosyasi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
