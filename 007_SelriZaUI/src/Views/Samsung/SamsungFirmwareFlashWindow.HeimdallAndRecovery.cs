/*
 * Turns the results of the Samsung flashing steps into text for the window's read-only panels, and
 * builds a zipped lab support package from what those steps leave behind. The Render methods each
 * fill one text box: the Heimdall PIT and flash plan, recovery advice for an error code, the
 * external engine command preview with its capability summary, the engine cross-check, and lab
 * readiness. Several methods read cached results held in the window's _last* fields, so they
 * reflect whatever the detect, handshake, dry-run and plan steps stored last.
 * BuildLabTestPackageAsync writes mostly redacted reports plus hash and MD5 status files, then
 * zips them. Small static helpers build argument lists, quote values, hash files, read JSON fields
 * and end processes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelriZa.UI.Models.Samsung;
using SelriZa.UI.Services.Samsung;
using Microsoft.Win32;

namespace SelriZa.UI.Views.Samsung
{
    public partial class SamsungFirmwareFlashWindow : Window
    {
        /// <summary>
        /// Fills txtHeimdallPlan from a Heimdall CLI result; a null result means the plan step has
        /// not run yet and gets a fixed placeholder.
        /// </summary>
        private void RenderHeimdallPlan(HeimdallCliPlanResult? result)
        {
            if (result == null)
            {
                txtHeimdallPlan.Text = "Heimdall plan: NotRun\nPIT read/mapping ve flash plan preview henuz calistirilmadi.\nNoDataWritten=true";
                return;
            }

            // Entries with a blank partition name are dropped, and the rest are listed by
            // EntryIndex rather than in stored order.
            var pit = result.Mapping.PitEntries.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, result.Mapping.PitEntries
                    .Where(x => !string.IsNullOrWhiteSpace(x.PartitionName))
                    .OrderBy(x => x.EntryIndex)
                    .Select(x => $"- #{x.EntryIndex} {x.PartitionName} | Id={x.Identifier} | Flash={FirstVisible(x.FlashFileName)}"));
            // The target shows the PIT partition name only when IsMapped is set; otherwise
            // IsOmitted picks OMITTED over UNMAPPED, so an unmapped omitted entry reads OMITTED.
            var mapped = result.Mapping.Items.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, result.Mapping.Items
                    .OrderBy(x => x.Slot)
                    .ThenBy(x => x.ArchiveEntryName)
                    .Select(x => $"- {x.Slot}: {x.ArchiveEntryName} -> {(x.IsMapped ? x.PartitionName : x.IsOmitted ? "OMITTED" : "UNMAPPED")} | Arg=--{FirstVisible(x.HeimdallArgumentName)} | Blocked={FormatBool(x.IsBlocked)} | Omitted={FormatBool(x.IsOmitted)} {FirstVisible(x.BlockedReason)}"));
            var blocked = result.Mapping.BlockedReasons.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, result.Mapping.BlockedReasons.Select(x => "- " + x));
            var omitted = result.Mapping.Warnings.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, result.Mapping.Warnings.Select(x => "- " + x));
            // Arguments are joined with single spaces, and QuoteForDisplay wraps any that contain
            // whitespace so the preview stays readable.
            var planArgs = result.FlashPlanArguments.Count == 0
                ? "-"
                : string.Join(" ", result.FlashPlanArguments.Select(QuoteForDisplay));
            var staging = result.StagingResult;
            // When StagingResult is null, the lifted comparison null > 0 is false, so the list
            // falls back to "-" without dereferencing staging.
            var stagingFiles = staging?.Files.Count > 0
                ? string.Join(Environment.NewLine, staging.Files.Select(x => $"- {x.PartitionName}: {Path.GetFileName(x.FinalImagePath)} | Size={FormatBytes(x.FinalSizeBytes)} | SHA256={x.Sha256} | LZ4={FormatBool(x.WasLz4Decompressed)}"))
                : "-";
            // Same null-safe pattern as the staging file list: a missing staging result or an
            // empty argument list both show "-".
            var finalCommand = staging?.FinalHeimdallCommandArguments.Count > 0
                ? string.Join(" ", staging.FinalHeimdallCommandArguments.Select(QuoteForDisplay))
                : "-";
            // Heimdall counts as ready only when both the version and the detect calls succeeded;
            // Blocked is set if either the overall result or the mapping reports a block.
            txtHeimdallPlan.Text =
                $"Heimdall Ready: {FormatBool(result.VersionOk && result.DetectOk)}\n" +
                $"Heimdall Path: {FirstVisible(result.HeimdallPath)}\n" +
                $"Version: {FirstVisible(result.VersionOutput)} | ExitCode={result.VersionExitCode}\n" +
                $"Detect: {FirstVisible(result.DetectOutput)} | ExitCode={result.DetectExitCode}\n" +
                $"PIT Read: {FormatBool(result.PrintPitOk)} | Path={FirstVisible(result.PitPath)} | Size={FormatBytes(result.PitSizeBytes)} | ExitCode={result.PrintPitExitCode}\n" +
                $"PIT Source: {(result.PitDownloadedFromDevice ? "Device download-pit" : "Provided file/cache")} | ResumeAfterPit: {FormatBool(result.RequiresResumeAfterPitDownload)} | ResumeSupported: {FormatBool(result.SupportsResumeArgument)}\n" +
                $"PIT Entry Count: {result.Mapping.PitEntries.Count}\n" +
                $"Mapping Success: {FormatBool(result.Mapping.Success)}\n" +
                $"FlashPlanCreated: {FormatBool(result.FlashPlanCreated)}\n" +
                $"Blocked: {FormatBool(result.IsBlocked || result.Mapping.IsBlocked)}\n" +
                $"Message: {FirstVisible(result.Mapping.Message, result.BlockedReason)}\n\n" +
                "PIT partitions:\n" + pit +
                "\n\nSecili BL/AP/CP/HOME_CSC archive -> PIT mapping:\n" + mapped +
                "\n\nBlocked/unknown mapping:\n" + blocked +
                "\n\nOmitted/warnings:\n" + omitted +
                "\n\nHeimdall flash plan preview (calistirilmaz):\n" + planArgs +
                "\n\nStaging/decompress:\n" +
                $"StagingPath: {FirstVisible(staging?.StagingPath)}\n" +
                $"StagingOk: {FormatBool(staging?.StagingOk ?? false)} | DecompressOk: {FormatBool(staging?.DecompressOk ?? false)} | FinalSafetyGateOk: {FormatBool(staging?.FinalSafetyGateOk ?? false)}\n" +
                stagingFiles +
                "\n\nFinal Heimdall command preview (final onaydan sonra calistirilir):\n" +
                finalCommand +
                "\n\nHazirlik modu: PIT write yok | Re-Partition yok | NAND Erase yok | Final onaydan once cihaza firmware yazilmaz.";
        }

        /// <summary>
        /// Builds the expected heimdall.exe location under Tools\Heimdall in the application's base
        /// directory.
        /// </summary>
        private static string ResolveHeimdallPath()
        {
            var candidate = Path.Combine(AppContext.BaseDirectory, "Tools", "Heimdall", "heimdall.exe");
            return File.Exists(candidate) ? candidate : candidate;
        }

        /// <summary>
        /// The PIT file sits at a fixed name under the machine-wide application data folder, so
        /// each new PIT read replaces the previous one at this path.
        /// </summary>
        private static string ResolveHeimdallPitPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SelriZa",
                "SamsungFlashLogs",
                "PitReadiness",
                "heimdall-pit-latest.pit");
        }

        /// <summary>
        /// Formats one argument for display only; the text is never passed to a process.
        /// </summary>
        private static string QuoteForDisplay(string value)
        {
            // Null, empty or whitespace-only values are shown as a pair of quotes so an empty slot
            // still stands out in the preview.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "\"\"";
            }

            // Only values with whitespace are quoted, with inner quotes backslash-escaped; for
            // example C:\My Files\ap.tar becomes "C:\My Files\ap.tar", while ap.tar is returned
            // unchanged.
            return value.Any(char.IsWhiteSpace)
                ? "\"" + value.Replace("\"", "\\\"") + "\""
                : value;
        }

        /// <summary>
        /// Shows recovery advice only when the device check did not end cleanly; a successful check
        /// leaves the recovery panel as it was.
        /// </summary>
        private void UpdateRecoveryFromResult(SamsungEngineDeviceCheckResult? result)
        {
            if (result == null)
            {
                return;
            }

            // Three triggers: a failed check, any abort reason other than null or None, or the
            // FLASH_DISABLED_IN_PREVIEW code, which is matched case-insensitively.
            if (!result.Success ||
                result.AbortReason is not (null or SamsungFlashAbortReason.None) ||
                string.Equals(result.Code, "FLASH_DISABLED_IN_PREVIEW", StringComparison.OrdinalIgnoreCase))
            {
                // The engine's own last code is preferred when it is non-empty, so the advice
                // matches the code the engine reported rather than the wrapper code.
                RenderRecoveryReadiness(result.LastEngineCode.Length > 0 ? result.LastEngineCode : result.Code);
            }
        }

        private void RenderRecoveryReadiness(string errorCode)
        {
            // The built readiness is kept in _lastRecoveryReadiness, so other code reading that
            // field sees the advice for the code shown most recently.
            _lastRecoveryReadiness = _recoveryReadinessService.Build(errorCode);
            // Required actions get a [Zorunlu] prefix; optional ones are listed with title and
            // description only.
            var actions = _lastRecoveryReadiness.Actions.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, _lastRecoveryReadiness.Actions.Select(x => $"- {(x.IsRequired ? "[Zorunlu] " : string.Empty)}{x.Title}: {x.Description}"));

            txtRecoveryReadiness.Text =
                $"Hata Kodu: {_lastRecoveryReadiness.ErrorCode}\n" +
                $"Seviye: {_lastRecoveryReadiness.Severity}\n" +
                $"Aciklama: {_lastRecoveryReadiness.UserMessage}\n" +
                $"Servis Aksiyonu: {_lastRecoveryReadiness.TechnicianAction}\n" +
                $"Tekrar denenebilir: {FormatBool(_lastRecoveryReadiness.CanRetry)}\n" +
                $"Cihazi yeniden bagla: {FormatBool(_lastRecoveryReadiness.ShouldReconnectDevice)}\n" +
                $"Download Mode tekrar al: {FormatBool(_lastRecoveryReadiness.ShouldRebootDownloadMode)}\n" +
                $"Kablo kontrolu: {FormatBool(_lastRecoveryReadiness.ShouldCheckCable)}\n" +
                $"Driver kontrolu: {FormatBool(_lastRecoveryReadiness.ShouldCheckDriver)}\n" +
                $"Firmware planini yenile: {FormatBool(_lastRecoveryReadiness.ShouldRecreateFirmwarePlan)}\n" +
                $"Write retry guvenli: {FormatBool(_lastRecoveryReadiness.IsWriteSafeToRetry)}\n" +
                $"Not: {_lastRecoveryReadiness.Notes}\n\n" +
                "Aksiyonlar:\n" + actions;
        }

        /// <summary>
        /// Appends the write arguments to the list in a fixed order: the four slot flags, the mode,
        /// an optional userdata pair, the PIT choice, then three on/off option flags.
        /// </summary>
        private static void AddPlanWriteArguments(Collection<string> arguments, SamsungFlashPlan? plan)
        {
            // A missing plan or missing slot file gives an empty string, so each of --bl, --ap,
            // --cp and --csc is always followed by a value, even an empty one.
            var bl = plan?.Package.GetFile(SamsungFirmwareSlot.BL)?.FilePath ?? string.Empty;
            var ap = plan?.Package.GetFile(SamsungFirmwareSlot.AP)?.FilePath ?? string.Empty;
            var cp = plan?.Package.GetFile(SamsungFirmwareSlot.CP)?.FilePath ?? string.Empty;
            var csc = plan?.Package.GetFile(SamsungFirmwareSlot.CSC)?.FilePath ?? string.Empty;
            arguments.Add("--bl");
            arguments.Add(bl);
            arguments.Add("--ap");
            arguments.Add(ap);
            arguments.Add("--cp");
            arguments.Add(cp);
            arguments.Add("--csc");
            arguments.Add(csc);
            arguments.Add("--mode");
            // "csc" is chosen only when a CSC file exists and its IsHomeCsc is false; a null plan
            // or missing CSC yields "home-csc".
            arguments.Add(plan?.Package.GetFile(SamsungFirmwareSlot.CSC)?.IsHomeCsc is false ? "csc" : "home-csc");
            // Unlike the four main slots, userdata is added only when the package has that file,
            // so the flag never appears without a path.
            var userData = plan?.Package.GetFile(SamsungFirmwareSlot.USERDATA);
            if (userData != null)
            {
                arguments.Add("--userdata");
                arguments.Add(userData.FilePath);
            }
            // A blank or missing PIT path adds --no-pit instead of a --pit pair.
            if (!string.IsNullOrWhiteSpace(plan?.Package.PitFilePath))
            {
                arguments.Add("--pit");
                arguments.Add(plan!.Package.PitFilePath);
            }
            else
            {
                arguments.Add("--no-pit");
            }

            // Each option adds its enabling flag only when it is exactly true; a null plan adds
            // --no-repartition, --no-nand-erase and --no-reboot.
            arguments.Add(plan?.Options.RePartition == true ? "--repartition" : "--no-repartition");
            arguments.Add(plan?.Options.NandErase == true ? "--nand-erase" : "--no-nand-erase");
            arguments.Add(plan?.Options.AutoReboot == true ? "--reboot" : "--no-reboot");
        }

        /// <summary>
        /// Rebuilds lab readiness from the window's cached detect, handshake, dry-run, plan and
        /// preview fields, so it must run after those fields are updated to show the new check.
        /// </summary>
        private async Task RefreshLabReadinessAfterEngineDeviceCheckAsync()
        {
            _lastLabReadiness = _labReadinessService.Build(
                _selectedDetectedDevice,
                _detectedDevices.Count,
                _lastPlan,
                _lastExternalEngineOptions,
                _lastExternalCommandPreview,
                _lastRealFlashGate,
                _lastEngineDetectResult,
                _lastEngineHandshakeResult,
                _lastWritePipelineDryRunResult);
            RenderLabReadiness(_lastLabReadiness);
            // Nothing here is awaited for real; the method completes synchronously and returns a
            // finished task.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Saves the current operation log plus the given message as a UTF-8 file under the
        /// EngineDeviceCheck log folder.
        /// </summary>
        private async Task SaveEngineDeviceCheckLogAsync(string message)
        {
            // Any failure while creating the folder or writing the file is swallowed, so logging
            // never interrupts the device check flow.
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "SamsungFlashLogs", "EngineDeviceCheck");
                Directory.CreateDirectory(folder);
                // The file name uses local time to the second, so a second save within the same
                // second overwrites the first.
                var file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-engine-device-check.log");
                await File.WriteAllTextAsync(file, txtOperationLog.Text + Environment.NewLine + message, Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds on the snapshot package, writes each report file into the shared LabTestPackages
        /// folder with the operation id as prefix, and zips them; the returned package lists the
        /// file paths, zip path and zip size.
        /// </summary>
        private async Task<SamsungLabTestPackage> BuildLabTestPackageAsync(string operationId, SamsungFlashPlan plan, CancellationToken cancellationToken)
        {
            var package = await BuildLabTestPackageSnapshotAsync(operationId, plan, cancellationToken);
            package.PackageFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "SamsungFlashLogs", "LabTestPackages");
            // A single redactor instance is used for every report below; the engine manifest and
            // the external command text are written without passing through it.
            var plainRedactor = new SamsungSensitiveDataRedactor();

            package.FilePaths.Add(Path.Combine(package.PackageFolder, operationId + "-manifest.json"));
            // The folder is created before the first write; the manifest path is already recorded
            // in FilePaths, and the file itself is written on the next line.
            Directory.CreateDirectory(package.PackageFolder);
            // With no engine options cached, an empty JSON object is written so the package always
            // contains a manifest file.
            await File.WriteAllTextAsync(Path.Combine(package.PackageFolder, operationId + "-manifest.json"), _lastExternalEngineOptions?.EngineManifestJson ?? "{}", Encoding.UTF8, cancellationToken);
            package.FilePaths.Add(await WriteTextAsync(plainRedactor.Redact(_lastExternalEngineOptions?.VerifyReport ?? "Engine verify raporu yok."), operationId + "-engine-verify.txt", cancellationToken));
            package.FilePaths.Add(await WriteTextAsync(plainRedactor.Redact(_lastEngineHandshakeResult?.RawOutput ?? "Engine handshake ciktisi yok."), operationId + "-engine-handshake.txt", cancellationToken));
            package.FilePaths.Add(await WriteTextAsync(plainRedactor.Redact(_lastWritePipelineDryRunResult?.RawOutput ?? "Write pipeline dry-run ciktisi yok."), operationId + "-write-pipeline-dryrun.txt", cancellationToken));
            package.FilePaths.Add(await WriteTextAsync(plainRedactor.Redact(txtOperationLog.Text), operationId + "-operation-log.txt", cancellationToken));
            package.FilePaths.Add(await WriteTextAsync(plainRedactor.Redact(txtEngineCrossCheck.Text), operationId + "-engine-crosscheck.txt", cancellationToken));

            // The PIT backup is read from the plan's verification folder; when it is absent, a
            // note file is written in its place so the package shows why.
            var pitBackup = Path.Combine(plan.VerificationFolder, "pit-backup-latest.pit");
            if (File.Exists(pitBackup))
            {
                var copied = Path.Combine(package.PackageFolder, operationId + "-" + Path.GetFileName(pitBackup));
                // Overwrite is allowed, so rebuilding a package with the same operation id
                // replaces the earlier copy.
                File.Copy(pitBackup, copied, true);
                package.FilePaths.Add(copied);
            }
            else
            {
                package.FilePaths.Add(await WriteTextAsync("PIT backup bu preflight envanterinde yok; ham PIT dosyasa raporlarda dinamik PIT bilgisi korunur.", operationId + "-pit-backup-missing.txt", cancellationToken));
            }

            // Detected IDLO paths are redacted per path with the operation id and then passed
            // through the text redactor as one block.
            if (_lastIdloRaw?.DetectedPaths.Count > 0)
            {
                var sanitizedPaths = _lastIdloRaw.DetectedPaths.Select(path => SamsungEngineRedactionHelper.RedactPath(path, operationId));
                package.FilePaths.Add(await WriteTextAsync(plainRedactor.Redact(string.Join(Environment.NewLine, sanitizedPaths)), operationId + "-idlo-detected-paths.txt", cancellationToken));
            }

            package.FilePaths.Add(await WriteTextAsync(txtExternalCommandPreview.Text, operationId + "-external-command.txt", cancellationToken));
            // Each selected slot gets two files: an MD5 status line and a Slot|FileName|hash line.
            // The hash is the package's stored SHA-256 when present; otherwise it is computed now,
            // or reads Missing when there is no file.
            foreach (var slot in plan.SelectedSlots)
            {
                package.FilePaths.Add(await WriteTextAsync(BuildMd5Status(slot.ReadinessResult?.Analysis), operationId + "-" + slot.Slot + "-md5-status.txt", cancellationToken));
                package.FilePaths.Add(await WriteTextAsync($"{slot.Slot}|{slot.FileName}|{slot.Package?.Sha256 ?? await ComputeSha256Async(slot.Package?.FilePath ?? string.Empty, cancellationToken)}", operationId + "-" + slot.Slot + "-sha256.txt", cancellationToken));
            }

            package.ExecutiveSummary = BuildPreFlashExecutiveSummary(plan, _lastEngineDetectResult, _lastEngineHandshakeResult, _lastWritePipelineDryRunResult);
            package.FilePaths.Add(await WriteTextAsync(package.ExecutiveSummary, operationId + "-pre-flash-executive-summary.txt", cancellationToken));

            // The zip is deleted first because ZipArchiveMode.Create opens the file as a new file
            // and fails if it already exists.
            var zipPath = Path.Combine(package.PackageFolder, operationId + "-lab-support-package.zip");
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // Closing the archive at the end of this block flushes it, so the zip length read
            // afterwards is the final size.
            using (var archive = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
            {
                // Listed paths that do not exist on disk are skipped. Entries use only the file
                // name, so the archive has no folders.
                foreach (var file in package.FilePaths.Where(File.Exists))
                {
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
                }
            }

            package.ZipPath = zipPath;
            package.TotalSizeBytes = new FileInfo(zipPath).Length;
            package.PackageCreated = true;
            // PackageCreated is set only after the zip is written; an exception earlier leaves the
            // caller without a package.
            return package;
        }

        /// <summary>
        /// Maps an archive analysis to one of three words: NotChecked when there is no analysis or
        /// MD5 was not checked, otherwise OK or FAIL from IsValid.
        /// </summary>
        private static string BuildMd5Status(SamsungFirmwareArchiveAnalysis? analysis)
        {
            if (analysis?.Md5.WasChecked != true)
            {
                return "NotChecked";
            }

            return analysis.Md5.IsValid ? "OK" : "FAIL";
        }

        /// <summary>
        /// Returns a lowercase hex SHA-256 of the file, or the word Missing for a blank path or a
        /// file that is not there.
        /// </summary>
        private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return "Missing";
            }

            // FileShare.ReadWrite lets the hash be read even while another handle has the file
            // open for writing.
            await using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sha = SHA256.Create();
            var hash = await sha.ComputeHashAsync(stream, cancellationToken);
            // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// For a string property this returns its value; for other kinds JsonElement.ToString gives
        /// the raw JSON text, such as 42 or true. A missing property gives an empty string.
        /// </summary>
        private static string ReadJsonString(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var value) ? value.ToString() : string.Empty;
        }

        /// <summary>
        /// Only the JSON literal true counts; a string "true", a number or a missing property all
        /// read as false.
        /// </summary>
        private static bool ReadJsonBool(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Non-number values, fractions and numbers outside Int32 fall back to 0; for example
        /// 3000000000 gives 0 here but fits ReadJsonLong.
        /// </summary>
        private static int ReadJsonInt(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result) ? result : 0;
        }

        /// <summary>
        /// Same fallback rules as ReadJsonInt, with the Int64 range.
        /// </summary>
        private static long ReadJsonLong(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result) ? result : 0;
        }

        /// <summary>
        /// Ends the process and its child processes if it is still running; any exception, such as
        /// the process exiting between the check and the kill, is ignored.
        /// </summary>
        private static void TryKillProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Summarises the cached engine options as Turkish-labelled lines; every line, including
        /// the last, ends with a newline because the caller appends more text directly after it.
        /// </summary>
        private string BuildExternalCapabilityPreviewText()
        {
            var options = _lastExternalEngineOptions;
            if (options == null)
            {
                // Without cached options the engine has not been tested, so fixed defaults are
                // shown.
                return "CLI automation: Bilinmiyor\nGUI-only: Hayir\nCapability: Engine capability henuz test edilmedi.\n";
            }

            // SupportsCommandLineAutomation is a nullable bool: true and false are stated, and
            // null reads as unknown.
            var cliText = options.SupportsCommandLineAutomation switch
            {
                true => "Destekli",
                false => "Desteklenmiyor",
                _ => "Bilinmiyor",
            };

            return
                $"CLI automation: {cliText}\n" +
                $"GUI-only: {(options.IsGuiOnlyEngine ? "Evet" : "Hayir")}\n" +
                $"Smoke timeout: {(options.LastSmokeTestTimedOut ? "Evet" : "Hayir")}\n" +
                $"Smoke ExitCode: {options.LastSmokeTestExitCode?.ToString() ?? "-"}\n" +
                $"Engine version: {FirstVisible(options.EngineVersion)}\n" +
                $"Engine validate: {(options.EngineValidateOk ? "OK" : "Yok/Blocked")} {FirstVisible(options.EngineValidateMessage)}\n" +
                $"Build type: {(options.IsInternalLabBuild ? "Internal Lab" : "Public")} ({FirstVisible(options.BuildMode)})\n" +
                $"Write mode: {FirstVisible(options.WriteMode)}\n" +
                $"Engine write enabled: {(options.EngineWriteEnabled ? "Evet - LAB WRITE MODE" : "Hayir")}\n" +
                $"Real write allowed: {(options.RealWriteAllowed ? "Evet" : "Hayir")}\n" +
                $"Write lock reason: {FirstVisible(options.WriteLockReason)}\n" +
                $"Lab write flag required: {(options.RequiresLabWriteFlag ? "Evet" : "Hayir")}\n" +
                "Lab argumani tek basina write acmaz.\n" +
                $"Capability: {FirstVisible(options.CapabilityMessage)}\n";
        }

        /// <summary>
        /// Fills txtExternalCommandPreview with the masked command, numbered escaped arguments,
        /// slot mapping, template tests, pre-flight checks, cross-check and warnings;
        /// BuildLabTestPackageAsync later saves this box's text as the external command file.
        /// </summary>
        private void RenderExternalCommandPreview(SamsungExternalCommandPreview preview)
        {
            var warnings = preview.Warnings.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, preview.Warnings.Select(x => "- " + x));
            var blocked = string.IsNullOrWhiteSpace(preview.BlockedReason) ? "-" : preview.BlockedReason;
            var preflight = preview.PreflightResult == null
                ? "-"
                : string.Join(Environment.NewLine, preview.PreflightResult.Checks.Select(x => $"[{x.Status}] {x.Name}: {x.Message}"));
            // Arguments are numbered from 1, so the first argument is listed as 1.
            var escaped = preview.EscapedArguments.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, preview.EscapedArguments.Select((x, i) => $"{i + 1}. {x}"));
            // Only the file name of each slot path is shown; slots the current scope does not
            // support are marked BLOCKED.
            var slotMapping = preview.SlotMappings.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, preview.SlotMappings.Select(x => $"{x.SlotName} -> {x.ArgumentName}: {Path.GetFileName(x.FilePath)} [{(x.IsSupportedInCurrentScope ? "OK" : "BLOCKED")}] {x.Message}"));
            var templateResults = preview.TemplateTestResults.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, preview.TemplateTestResults.Select(x => $"[{(x.Passed ? "OK" : "FAIL")}] {x.Name}: {x.Message}"));
            var capabilityText = BuildExternalCapabilityPreviewText();
            txtExternalCommandPreview.Text =
                $"OperationId: {preview.OperationId}\n" +
                $"Profile: {preview.Profile.DisplayName}\n" +
                $"Profile type: {preview.Profile.ProfileType}\n" +
                $"Engine: {FirstVisible(preview.EngineExecutablePath)}\n" +
                $"WorkingDirectory: {FirstVisible(preview.WorkingDirectory)}\n" +
                capabilityText +
                "Runnable this phase: " + FormatBool(preview.IsRunnableInCurrentPhase) +
                "\nReady for next phase: " + FormatBool(preview.ReadyForNextPhase) +
                "\nReadyForRealFlashCandidate: " + FormatBool(preview.ReadyForRealFlashCandidate) +
                "\n" +
                $"Raw argument count: {preview.RawArgumentCount}\n" +
                "Blocked reason: " + blocked +
                "\n\nSlot -> Argument Mapping:\n" + slotMapping +
                "\n\nCalistirilacak Komut On Izleme:\n" +
                preview.ArgumentsMaskedForDisplay +
                "\n\nEscaped Argument List:\n" + escaped +
                "\n\nTemplate Testleri:\n" + templateResults +
                "\n\nPre-flight:\n" + preflight +
                "\n\nUI / Engine Cross-check:\n" + BuildCrossCheckText(preview.CrossCheckResult) +
                "\n\nUyarilar:\n" + warnings +
                "\n\nFaz 8H guvenlik modu: Engine validate basarili olsa bile gercek flash write fazi kapali kalir.";
        }

        /// <summary>
        /// Uses the same text builder as the cross-check section of the command preview, so both
        /// panels show matching output.
        /// </summary>
        private void RenderEngineCrossCheck(SamsungEngineCrossCheckResult crossCheck)
        {
            txtEngineCrossCheck.Text = BuildCrossCheckText(crossCheck);
        }

        /// <summary>
        /// Fills txtLabReadiness from a readiness result; a null result shows a static list of what
        /// a physical test needs instead.
        /// </summary>
        private void RenderLabReadiness(SamsungLabReadinessResult? readiness)
        {
            if (readiness == null)
            {
                txtLabReadiness.Text = "Fiziksel test icin gerekenler: tek test cihazi, resmi stok firmware, en az bir BL/AP/CP/HOME_CSC slotu, Samsung USB Driver, saglam USB kablo, batarya %50+, Download Mode.";
                return;
            }

            var checks = readiness.Checks.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, readiness.Checks.Select(x => $"[{x.Status}] {x.Name}: {x.Message}"));
            var checklist = readiness.FinalTestChecklist.Count == 0
                ? "-"
                : string.Join(Environment.NewLine, readiness.FinalTestChecklist.Select(x => "- " + x));
            // The device detection line reads the window's currently selected device rather than
            // the readiness result, so it follows the live selection.
            txtLabReadiness.Text =
                $"EngineWriteEnabled: {(readiness.EngineWriteEnabled ? "Evet" : "Hayir")}\n" +
                $"UI ID:COM cihaz algisi: {(_selectedDetectedDevice?.IsLikelyDownloadMode == true ? "OK" : "Fail")}\n" +
                $"Engine detect: {(readiness.EngineDetectResult?.Success == true ? "OK" : "Fail/Yok")} {FirstVisible(readiness.EngineDetectResult?.Code ?? string.Empty)}\n" +
                $"Engine handshake: {(readiness.EngineHandshakeResult?.Success == true ? "OK - Device ready / handshake ready" : "Fail/Yok")} {FirstVisible(readiness.EngineHandshakeResult?.Code ?? string.Empty)}\n" +
                $"Write pipeline dry-run: {(readiness.WritePipelineDryRunResult?.Success == true ? "OK" : "Fail/Yok")} {FirstVisible(readiness.WritePipelineDryRunResult?.Code ?? string.Empty)}\n" +
                $"Driver readiness: {FirstVisible(readiness.WritePipelineDryRunResult?.DriverReadiness ?? readiness.EngineHandshakeResult?.DriverReadiness ?? string.Empty)}\n" +
                $"Timeout profile: {FirstVisible(readiness.WritePipelineDryRunResult?.TimeoutProfile ?? string.Empty)}\n" +
                "Write phase: Kapali\nWrite kilidi disinda lab adayi: " + (readiness.IsReadyExceptWriteLock ? "Evet" : "Hayir") +
                "\nLab readiness:\n" + checks +
                "\n\nFinal test checklist:\n" + checklist +
                "\n\nGercek flash icin manuel surum onayi ve write flag acilisi ayrica gereklidir.";
        }
    }
}
