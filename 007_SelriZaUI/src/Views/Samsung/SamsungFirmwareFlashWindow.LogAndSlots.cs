#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using SelriZa.UI.Models.Samsung;
using SelriZa.UI.Services.Samsung;
using SelriZa.UI.Services.Transfer;

namespace SelriZa.UI.Views.Samsung;

/// <summary>
/// The window's shared helpers: the log, text formatting, slot selection, plan and analysis
/// rendering, the engine's read-only commands (detect, handshake, plan-write, self-test) and the
/// controlled flash start, which always passes the real-flash gate first.
/// </summary>
public partial class SamsungFirmwareFlashWindow
{
    /// <summary>
    /// Safe from any thread: lines are queued and written to the log box on the dispatcher, at most
    /// MaxSamsungLogBlocks paragraphs are kept, and every line also goes to the operation log text.
    /// </summary>
    private void AppendLog(string message)
    {
        _pendingLogLines.Enqueue($"[{DateTime.Now:HH:mm:ss}] {message}");
        if (Interlocked.Exchange(ref _logFlushScheduled, 1) == 0)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushLog));
        }
    }

    private void FlushLog()
    {
        Interlocked.Exchange(ref _logFlushScheduled, 0);
        var lines = new List<string>();
        while (_pendingLogLines.TryDequeue(out var line))
        {
            lines.Add(line);
        }

        foreach (var line in lines)
        {
            txtSamsungLog.Document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0) });
        }

        while (txtSamsungLog.Document.Blocks.Count > MaxSamsungLogBlocks)
        {
            txtSamsungLog.Document.Blocks.Remove(txtSamsungLog.Document.Blocks.FirstBlock);
        }

        txtOperationLog.AppendText(string.Join(Environment.NewLine, lines) + Environment.NewLine);
        txtSamsungLog.ScrollToEnd();
    }

    private static void LogTrace(string eventName, string details) => Trace.WriteLine($"{eventName}: {details}");

    /// <summary>The first value that is not blank, trimmed; "-" when there is none.</summary>
    private static string FirstVisible(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "-";

    private static string FormatBool(bool value) => value ? "Evet" : "Hayir";

    private static string FormatBytes(long bytes) => AndroidToIphonePreparationService.FormatBytes(bytes);

    private IEnumerable<string> GetSelectedPaths() => _slotPaths.Values.ToList();

    private void SetSlotText(SamsungFirmwareSlot slot, string path)
    {
        var box = slot switch
        {
            SamsungFirmwareSlot.BL => txtBlPath,
            SamsungFirmwareSlot.AP => txtApPath,
            SamsungFirmwareSlot.CP => txtCpPath,
            SamsungFirmwareSlot.CSC => txtCscPath,
            _ => txtUserDataPath
        };
        box.Text = path;
    }

    /// <summary>A HOME_CSC file keeps the phone's data; any other CSC file resets it.</summary>
    private void UpdateCscMode()
    {
        txtCscMode.Text = !_slotPaths.TryGetValue(SamsungFirmwareSlot.CSC, out var csc)
            ? "CSC secilmedi."
            : Path.GetFileName(csc).StartsWith("HOME_CSC", StringComparison.OrdinalIgnoreCase)
                ? "HOME_CSC: kullanici verisi korunur."
                : "CSC: cihaz fabrika ayarlarina doner, veriler silinir.";
    }

    /// <summary>A file the user put in a slot stays in that slot, whatever its name suggests.</summary>
    private void ApplyManualSlotOverrides(SamsungFirmwareValidationResult result)
    {
        foreach (var (slot, path) in _slotPaths)
        {
            var current = result.Package.Files.FirstOrDefault(pair => string.Equals(pair.Value.FilePath, path, StringComparison.OrdinalIgnoreCase));
            if (current.Value is null || current.Key == slot)
            {
                continue;
            }

            result.Package.Files.Remove(current.Key);
            current.Value.Slot = slot;
            result.Package.Files[slot] = current.Value;
        }
    }

    private void ApplyManualPit(SamsungFirmwarePackage package)
    {
        if (string.IsNullOrWhiteSpace(_pitPath) || !File.Exists(_pitPath))
        {
            return;
        }

        package.PitFilePath = _pitPath;
        package.PitSizeBytes = new FileInfo(_pitPath).Length;
    }

    /// <summary>Shows a package found in a firmware folder as the window's slot selection.</summary>
    private void ApplyPackage(SamsungFirmwarePackage package)
    {
        _slotPaths.Clear();
        foreach (var (slot, file) in package.Files)
        {
            _slotPaths[slot] = file.FilePath;
            SetSlotText(slot, file.FilePath);
        }

        if (!string.IsNullOrWhiteSpace(package.PitFilePath))
        {
            _pitPath = package.PitFilePath;
            txtPitPath.Text = package.PitFilePath;
        }

        UpdateCscMode();
    }

    private void WriteValidationResult(SamsungFirmwareValidationResult result, string message)
    {
        AppendLog(message);
        foreach (var file in result.Package.Files.Values.OrderBy(file => file.Slot))
        {
            AppendLog($"{file.Slot}: {file.FileName} ({FormatBytes(file.SizeBytes)})");
        }

        foreach (var warning in result.Warnings)
        {
            AppendLog("Uyari: " + warning);
        }

        foreach (var error in result.BlockingErrors)
        {
            AppendLog("Engel: " + error);
        }

        txtPlanSummary.Text = result.BlockingErrors.Count == 0
            ? $"Firmware kontrolu gecti. Slot: {result.Package.Files.Count}, uyari: {result.Warnings.Count}."
            : "Firmware kontrolu engellendi: " + string.Join(" ", result.BlockingErrors);
    }

    private void RenderPlan(SamsungFlashPlan plan)
    {
        txtRiskLevel.Text = plan.RiskLevel.ToString();
        progressDryRun.Value = plan.IsDryRunSuccessful ? 100 : 0;
        var files = plan.Package.Files.Values.OrderBy(file => file.Slot).Select(file => $"{file.Slot}: {file.FileName} ({FormatBytes(file.SizeBytes)})");
        txtPlanSummary.Text =
            $"Risk: {plan.RiskLevel} | Komut: {_lastCommands.Count} | Dry run: {(plan.IsDryRunSuccessful ? "OK" : "Engellendi")}\n" +
            string.Join("\n", files) +
            (plan.Warnings.Count == 0 ? string.Empty : "\nUyarilar:\n" + string.Join("\n", plan.Warnings.Select(x => "- " + x))) +
            (plan.BlockingErrors.Count == 0 ? string.Empty : "\nEngeller:\n" + string.Join("\n", plan.BlockingErrors.Select(x => "- " + x)));
    }

    private void AppendArchiveAnalysis(SamsungFirmwareArchiveAnalysis analysis)
    {
        var text = $"{analysis.Slot} | {analysis.FileName} | {FormatBytes(analysis.FileSizeBytes)} | Okunabilir: {FormatBool(analysis.IsReadable)}" +
                   $" | MD5: {(analysis.Md5.WasChecked ? (analysis.Md5.IsValid ? "OK" : "HATALI") : "kontrol edilmedi")}" +
                   (string.IsNullOrWhiteSpace(analysis.Error) ? string.Empty : " | Hata: " + analysis.Error) +
                   "\n" + string.Join("\n", analysis.Entries.Select(entry => $"  - {entry.Name} ({FormatBytes(entry.SizeBytes)}){(entry.IsKnownPartition ? string.Empty : " ?")}"));
        txtArchiveAnalysis.Document.Blocks.Add(new Paragraph(new Run(text)));
    }

    private void AppendPitAnalysis(SamsungPitAnalysisResult pit)
    {
        var text = $"PIT | {pit.FileName} | {FormatBytes(pit.FileSizeBytes)} | Okunabilir: {FormatBool(pit.IsReadable)} | Imza: {FormatBool(pit.HasPitSignature)}\n" +
                   (pit.PartitionNames.Count == 0 ? "  (partition adi yok)" : "  " + string.Join(", ", pit.PartitionNames)) +
                   (string.IsNullOrWhiteSpace(pit.Error) ? string.Empty : "\n  Hata: " + pit.Error);
        txtArchiveAnalysis.Document.Blocks.Add(new Paragraph(new Run(text)));
    }

    private void ExpertModeChanged(object sender, RoutedEventArgs e) => SetExpertOptionsEnabled(chkExpertMode.IsChecked == true);

    /// <summary>Destructive options are usable only in expert mode and are cleared when it is left.</summary>
    private void SetExpertOptionsEnabled(bool enabled)
    {
        txtExpertModelCode.IsEnabled = chkNandErase.IsEnabled = chkRePartition.IsEnabled = enabled;
        if (!enabled)
        {
            chkNandErase.IsChecked = false;
            chkRePartition.IsChecked = false;
        }
    }

    private SamsungExternalEngineOptions ReadAndRememberExternalEngineOptions()
    {
        _lastExternalEngineOptions = ReadExternalEngineOptions();
        return _lastExternalEngineOptions;
    }

    private static string BuildExternalEngineStatus(SamsungExternalEngineOptions options, string message) =>
        $"{message}\nHybrid CLI: {FirstVisible(options.HybridCliContractStatus)} | JSON: {FormatBool(options.HybridCliJsonLinesOk)} | Kod: {FirstVisible(options.HybridCliLastResultCode)}\n" +
        $"Yazim saglayici: {FirstVisible(options.LowLevelWriteProvider)} | Smoke: {FirstVisible(options.HybridCliSmokeTestResult)}";

    private static string BuildCrossCheckText(SamsungEngineCrossCheckResult? crossCheck) => crossCheck is null
        ? "Cross-check henuz yapilmadi."
        : crossCheck.IsConsistent ? "UI ve engine plani tutarli." : "UI ve engine plani tutarsiz; flash engellenir.";

    /// <summary>
    /// Runs one read-only command of the flash engine ("detect", "handshake", "plan-write",
    /// "self-test") with --json and reads its JSON lines: stages, logs, the device and the result.
    /// </summary>
    private async Task<SamsungEngineDeviceCheckResult> RunEngineDeviceCommandAsync(string command, SamsungFlashPlan? plan, CancellationToken cancellationToken)
    {
        var options = ReadAndRememberExternalEngineOptions();
        var result = new SamsungEngineDeviceCheckResult();
        if (!File.Exists(options.ExecutablePath))
        {
            (result.Code, result.AbortReason, result.LastEngineMessage) = ("ENGINE_NOT_CONFIGURED", SamsungFlashAbortReason.EngineNotConfigured, "Flash engine yolu ayarlanmadi.");
            AppendLog($"Engine {command}: {result.LastEngineMessage}");
            return result;
        }

        var startInfo = new ProcessStartInfo(options.ExecutablePath) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        startInfo.ArgumentList.Add(command);
        startInfo.ArgumentList.Add("--json");
        if (plan is not null)
            AddPlanWriteArguments(startInfo.ArgumentList, plan);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        try
        {
            using var process = Process.Start(startInfo)!;
            var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            (result.Stdout, result.Stderr, result.ExitCode) = (await stdout, await stderr, process.ExitCode);
        }
        catch (OperationCanceledException)
        {
            result.AbortReason = cancellationToken.IsCancellationRequested ? SamsungFlashAbortReason.UserCancelled : SamsungFlashAbortReason.ProcessTimeout;
            result.TimeoutStage = result.LastSuccessfulStage;
            result.CancelRequestedAt = DateTime.Now;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            (result.AbortReason, result.LastEngineMessage) = (SamsungFlashAbortReason.ProcessError, ex.Message);
        }

        result.RawOutput = result.Stdout + result.Stderr;
        foreach (var line in result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                ReadEngineLine(document.RootElement, result);
            }
            catch (JsonException)
            {
                result.Checks.Add(line);
            }

            if (TryFormatNativeEngineUiLine(line, false, out var displayLine))
                AppendLog(displayLine);
        }

        result.TransferPlan.TransferPlanCreated = command == "plan-write" && result.Success;
        result.DeviceDisconnected = result.LastEngineCode.Contains("DISCONNECT", StringComparison.OrdinalIgnoreCase);
        AppendLog($"Engine {command}: {(result.Success ? "OK" : "Basarisiz")} {FirstVisible(result.Code, result.LastEngineMessage)}");
        return result;
    }

    /// <summary>
    /// Reads one engine line by its type; plan-write's plan lines carry only a stage name, which
    /// then stands for the type (device, check, driver, timeout, transfer-plan-item, transfer-plan).
    /// </summary>
    private static void ReadEngineLine(JsonElement line, SamsungEngineDeviceCheckResult result)
    {
        string Text(string name) => ReadJsonString(line, name);
        var type = Text("type");
        switch (type.Length > 0 ? type : Text("stage"))
        {
            case "stage":
                result.LastSuccessfulStage = Text("stage");
                result.TransferPlan.StageList.Add(Text("stage"));
                result.Checks.Add($"{Text("stage")}: {Text("message")}");
                break;
            case "device":
                (result.Vid, result.Pid, result.DevicePath) = (Text("vid"), Text("pid"), FirstVisible(Text("devicePath"), Text("path")));
                break;
            case "check":
                result.Checks.Add($"[{Text("status")}] {Text("name")}: {Text("message")}");
                break;
            case "driver":
                result.DriverReadiness = FirstVisible(Text("status"), Text("message"));
                break;
            case "timeout":
                result.TimeoutProfile = Text("profile");
                break;
            case "transfer-plan-item":
                var item = new SamsungTransferPlanItem
                {
                    Slot = Text("slot"),
                    FilePath = Text("filePath"),
                    FileSize = ReadJsonLong(line, "fileSize"),
                    ArchiveEntryCount = ReadJsonInt(line, "archiveEntryCount"),
                    EstimatedTransferBytes = ReadJsonLong(line, "estimatedTransferBytes"),
                    StageOrder = ReadJsonInt(line, "stageOrder"),
                    IsRisky = ReadJsonBool(line, "isRisky"),
                    IsWritableInCurrentBuild = ReadJsonBool(line, "isWritableInCurrentBuild")
                };
                result.TransferPlan.Items.Add(item);
                result.TransferPlan.TotalArchiveEntryCount += item.ArchiveEntryCount;
                break;
            case "transfer-plan":
                result.TransferPlan.TotalEstimatedTransferBytes = ReadJsonLong(line, "estimatedTransferBytes");
                result.TransferPlan.IsWritableInCurrentBuild = ReadJsonBool(line, "writableInCurrentBuild");
                result.TransferPlan.EngineWriteEnabled = ReadJsonBool(line, "engineWriteEnabled");
                break;
            case "result":
                result.Success = ReadJsonBool(line, "success");
                result.Code = result.LastEngineCode = Text("code");
                result.LastEngineMessage = Text("message");
                break;
            default:
                result.Checks.Add(FirstVisible(Text("message"), line.GetRawText()));
                break;
        }
    }

    private void RenderEngineDeviceReadiness()
    {
        static string Line(string name, SamsungEngineDeviceCheckResult? result) => result is null
            ? $"{name}: calistirilmadi"
            : $"{name}: {(result.Success ? "OK" : "Fail")} | Kod: {FirstVisible(result.Code)} | Exit: {result.ExitCode?.ToString() ?? "-"} | {FirstVisible(result.LastEngineMessage)}";
        txtEngineDeviceReadiness.Text = string.Join("\n",
            Line("Detect", _lastEngineDetectResult),
            Line("Handshake", _lastEngineHandshakeResult),
            Line("Write pipeline dry-run", _lastWritePipelineDryRunResult),
            $"VID/PID: {FirstVisible(_lastEngineHandshakeResult?.Vid, _lastEngineDetectResult?.Vid)}/{FirstVisible(_lastEngineHandshakeResult?.Pid, _lastEngineDetectResult?.Pid)}");
        var transferPlan = _lastWritePipelineDryRunResult?.TransferPlan;
        txtTransferPlan.Text = transferPlan is null
            ? "Transfer plani yok."
            : $"Transfer plani: {FormatBool(transferPlan.TransferPlanCreated)} | Boyut: {FormatBytes(transferPlan.TotalEstimatedTransferBytes)} | Kayit: {transferPlan.TotalArchiveEntryCount} | Yazim: {FormatBool(transferPlan.IsWritableInCurrentBuild)}";
    }

    private void RenderEngineSelfTest()
    {
        var result = _lastEngineSelfTestResult;
        txtEngineSelfTest.Text = result is null
            ? "Self-test calistirilmadi."
            : $"Self-test: {(result.Success ? "OK" : "Fail")} | Hata: {CountSelfTestFailures(result)} | GO/NO-GO: {BuildGoNoGoStatus()}\n" + string.Join("\n", result.Checks);
    }

    /// <summary>Self-test lines that report a failure; a failed run without such lines counts as one.</summary>
    private static int CountSelfTestFailures(SamsungEngineDeviceCheckResult? result)
    {
        if (result is null)
        {
            return 0;
        }

        var failures = result.Checks.Count(check => check.Contains("FAIL", StringComparison.OrdinalIgnoreCase));
        return failures == 0 && !result.Success ? 1 : failures;
    }

    /// <summary>GO only when the self-test, detect, handshake and write pipeline dry-run all passed.</summary>
    private string BuildGoNoGoStatus() =>
        _lastEngineSelfTestResult?.Success == true && _lastEngineDetectResult?.Success == true
        && _lastEngineHandshakeResult?.Success == true && _lastWritePipelineDryRunResult?.Success == true
            ? "GO"
            : "NO-GO";

    private string BuildAutomaticFlashBlockedReason()
    {
        if (_lastRealFlashGate is null)
        {
            return "Gercek flash kapisi henuz degerlendirilmedi.";
        }

        return _lastRealFlashGate.IsAllowed ? string.Empty : string.Join(" ", _lastRealFlashGate.BlockedReasons);
    }

    private static string BuildPreFlashExecutiveSummary(
        SamsungFlashPlan plan,
        SamsungEngineDeviceCheckResult? detect,
        SamsungEngineDeviceCheckResult? handshake,
        SamsungEngineDeviceCheckResult? writePipelineDryRun)
    {
        static string State(SamsungEngineDeviceCheckResult? result) => result is null ? "calistirilmadi" : result.Success ? "OK" : "Fail " + FirstVisible(result.Code);
        return string.Join(Environment.NewLine,
            "SelriZa Samsung flash oncesi ozet",
            $"Risk: {plan.RiskLevel}",
            $"Slotlar: {string.Join(", ", plan.Package.Files.Keys.OrderBy(slot => slot))}",
            $"PIT: {FirstVisible(plan.Package.PitFilePath)}",
            $"Engine detect: {State(detect)}",
            $"Engine handshake: {State(handshake)}",
            $"Write pipeline dry-run: {State(writePipelineDryRun)}",
            $"Engeller: {(plan.BlockingErrors.Count == 0 ? "-" : string.Join(" ", plan.BlockingErrors))}",
            $"Uyarilar: {(plan.Warnings.Count == 0 ? "-" : string.Join(" ", plan.Warnings))}",
            "Bu paket cihaza yazma yapmaz.");
    }

    private void ReportHeimdallStagingProgress(string message)
    {
        Dispatcher.InvokeAsync(() => txtNativeTransferStatus.Text = message);
        AppendLog(message);
    }

    /// <summary>Only a selected, readable archive that exists and is not USERDATA is copied for a lab test.</summary>
    private static bool CanRunNativeTransfer(SamsungFlashPlanSlot file, SamsungFirmwareArchiveAnalysis? analysis) =>
        file.IsSelected && file.Slot != SamsungFirmwareSlot.USERDATA && File.Exists(file.FullPath) && analysis?.IsReadable == true;

    private static async Task<string> CopyFirmwareFileToTestTempAsync(string operationId, string model, string csc, string sourcePath, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(Path.GetTempPath(), "SelriZa", "SamsungLabTest", operationId, $"{model}_{csc}");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, Path.GetFileName(sourcePath));
        await using (var source = File.OpenRead(sourcePath))
        await using (var output = File.Create(target))
        {
            await source.CopyToAsync(output, cancellationToken);
        }

        return target;
    }

    private string EnsureLogDirectory() => Directory.CreateDirectory(_operationLogService.LogFolder).FullName;

    /// <summary>Writes beside the target and then replaces it, so a reader never sees half a file.</summary>
    private static async Task AtomicWriteTextAsync(string path, string text, CancellationToken cancellationToken)
    {
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, text, Encoding.UTF8, cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Adds the written file, with its SHA-256, to the log folder's manifest.</summary>
    private async Task WriteOperationManifestAsync(string fileName, string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        await File.AppendAllTextAsync(Path.Combine(EnsureLogDirectory(), "operation-manifest.txt"), $"{DateTime.Now:O}\t{fileName}\t{hash}{Environment.NewLine}", cancellationToken);
    }

    /// <summary>Writes one text file of a lab support package into the package folder and returns its path.</summary>
    private static async Task<string> WriteTextAsync(string text, string fileName, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "SamsungFlashLogs", "LabTestPackages");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        await File.WriteAllTextAsync(path, text, Encoding.UTF8, cancellationToken);
        return path;
    }

    private async void BtnPreviewExternalCommand_Click(object sender, RoutedEventArgs e)
    {
        var plan = await BuildAndRenderPlanAsync(isStartDryRun: false);
        if (plan is not null)
        {
            // The engine's own validate of the selected files feeds the cross-check and the
            // readiness checks; the options read below carry it over for the same engine path.
            BeginCancellableOperation();
            var validate = await RunEngineDeviceCommandAsync("validate", plan, _executionCancellation!.Token);
            _lastExternalEngineOptions!.EngineValidateOk = validate.Success;
            _lastExternalEngineOptions.EngineValidateMessage = FirstVisible(validate.LastEngineMessage, validate.Code);
            (_lastExternalEngineOptions.EngineValidateStdout, _lastExternalEngineOptions.EngineValidateStderr, _lastExternalEngineOptions.EngineValidateExitCode) = (validate.Stdout, validate.Stderr, validate.ExitCode);
        }

        var options = ReadAndRememberExternalEngineOptions();
        _lastExternalCommandPreview = _externalCommandBuilder.BuildPreview(options, plan, _lastCommands, _lastSnapshot);
        RenderExternalCommandPreview(_lastExternalCommandPreview);
        if (_lastExternalCommandPreview.CrossCheckResult is { } crossCheck)
        {
            RenderEngineCrossCheck(crossCheck);
        }

        AppendLog("Harici komut onizlemesi olusturuldu; komut calistirilmadi.");
    }

    private async void BtnSaveExternalPreviewLog_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtExternalCommandPreview.Text))
        {
            AppendLog("Kaydedilecek komut onizlemesi yok.");
            return;
        }

        var path = Path.Combine(EnsureLogDirectory(), $"selriza-external-command-preview-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await AtomicWriteTextAsync(path, new SamsungSensitiveDataRedactor().Redact(txtExternalCommandPreview.Text), CancellationToken.None);
        await WriteOperationManifestAsync(Path.GetFileName(path), path, CancellationToken.None);
        AppendLog("Komut onizleme logu kaydedildi: " + path);
    }

    /// <summary>
    /// The real flash: the fast native plan (no MD5 wait), at least one of BL/AP/CP/CSC, firmware
    /// model codes that agree (unless expert service mode names the model), then the real-flash
    /// gate (licence, enabled switch, one detected device, preview, snapshot, engine checks, model
    /// code and the typed confirmation). Only a passed gate starts the engine's flash command; its
    /// JSON lines drive the log, the transfer progress and the result.
    /// </summary>
    private async void BtnStartControlledFlash_Click(object sender, RoutedEventArgs e)
    {
        var plan = BuildAndRenderFastNativePlan();
        var refusal = !HasAtLeastOneSupportedFlashSlot(plan)
            ? "BL, AP, CP veya HOME_CSC slotlarindan en az biri secilmeli."
            : IsServiceRecoveryMode(plan) ? string.Empty : ValidateFirmwareModelConsistency(plan);
        if (refusal.Length > 0)
        {
            txtRealFlashGateStatus.Text = refusal;
            AppendLog(refusal);
            return;
        }

        AppendFirmwareModelValidationLog(plan);
        var options = ReadAndRememberExternalEngineOptions();
        _lastExternalCommandPreview ??= _externalCommandBuilder.BuildPreview(options, plan, _lastCommands, _lastSnapshot);
        _lastRealFlashGate = _realFlashGateService.Validate(
            _licensedAccessGranted,
            chkEnableRealFlash.IsChecked == true,
            _detectedDevices.Count,
            _selectedDetectedDevice,
            plan,
            _lastExternalCommandPreview,
            _lastSnapshot,
            options,
            _lastEngineDetectResult,
            _lastEngineHandshakeResult,
            _lastWritePipelineDryRunResult,
            txtRealFlashModelCode.Text?.Trim() ?? string.Empty,
            txtRealFlashConfirmation.Text?.Trim() ?? string.Empty);
        if (!_lastRealFlashGate.IsAllowed)
        {
            txtRealFlashGateStatus.Text = "Gercek flash engellendi:\n" + string.Join("\n", _lastRealFlashGate.BlockedReasons.Select(x => "- " + x));
            AppendLog("Gercek flash engellendi: " + BuildAutomaticFlashBlockedReason());
            return;
        }

        txtRealFlashGateStatus.Text = "Gercek flash kapisi gecildi; engine calisiyor.";
        AppendLog("Paket butunlugu: " + ReadPublicPackageIntegrityStatus());
        BeginCancellableOperation();
        var result = new SamsungFlashExecutionResult
        {
            StartedAt = DateTime.Now,
            RealFlashMode = SamsungRealFlashMode.ExecuteFlash,
            Model = ResolveFirmwareModelCode(plan),
            Csc = plan.Package.GetFile(SamsungFirmwareSlot.CSC)?.FileName ?? string.Empty,
            FirmwarePath = string.Join(";", plan.Package.Files.Values.Select(file => file.FilePath)),
            EnginePath = options.ExecutablePath,
            EnginePathMasked = SamsungEngineRedactionHelper.RedactPath(options.ExecutablePath, "engine")
        };
        var startInfo = new ProcessStartInfo(options.ExecutablePath) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        startInfo.ArgumentList.Add("flash");
        startInfo.ArgumentList.Add("--json");
        AddPlanWriteArguments(startInfo.ArgumentList, plan);
        result.EngineArgumentsMasked = new SamsungSensitiveDataRedactor().Redact(string.Join(" ", startInfo.ArgumentList));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_executionCancellation!.Token);
        timeout.CancelAfter(ResolveNativeFlashTimeout(plan));
        try
        {
            using var process = Process.Start(startInfo)!;
            async Task ReadAsync(StreamReader reader, bool isStdErr)
            {
                while (await reader.ReadLineAsync(timeout.Token) is { } line)
                {
                    AppendNativeRawLine(result, line, isStdErr);
                    if (TryHandleNativeTransferProgress(line, isStdErr))
                        continue;
                    if (!isStdErr)
                        ApplyNativeJsonLine(result, line);
                    if (TryFormatNativeEngineUiLine(line, isStdErr, out var displayLine))
                        AppendLog(displayLine);
                }
            }

            await Task.WhenAll(ReadAsync(process.StandardOutput, false), ReadAsync(process.StandardError, true), process.WaitForExitAsync(timeout.Token));
            result.ExitCode = process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            result.AbortReason = _executionCancellation.IsCancellationRequested ? SamsungFlashAbortReason.UserCancelled : SamsungFlashAbortReason.ProcessTimeout;
            result.CancelReason = result.AbortReason == SamsungFlashAbortReason.UserCancelled ? "Kullanici iptali" : "Engine zaman asimi";
            result.CancelRequestedAt = _lastCancelRequestedAt ?? DateTime.Now;
            result.TimeoutStage = result.LastSuccessfulStage;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            result.AbortReason = SamsungFlashAbortReason.ProcessError;
            result.LastEngineMessage = ex.Message;
        }

        result.FinishedAt = DateTime.Now;
        ApplyNativeEngineResult(result);
        _lastExecutionResult = result;
        txtRealFlashGateStatus.Text = result.Success ? "Flash tamamlandi." : "Flash tamamlanamadi: " + FirstVisible(result.LastEngineCode, result.LastEngineMessage);
        if (!result.Success)
            RenderRecoveryReadiness(result.AbortReason == SamsungFlashAbortReason.ProcessTimeout ? "PROCESS_TIMEOUT" : FirstVisible(result.LastEngineCode, "PROCESS_EXITED_UNEXPECTEDLY"));
        await WriteFlashExecutionLogAsync(result, SamsungFlashEngineType.ExternalEngine);
        await SaveOperationLogAsync(result, SamsungFlashEngineType.ExternalEngine);
    }
}
