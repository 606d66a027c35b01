/*
 * Drives a WPF window that finds Samsung Download Mode devices, shows the chosen candidate, runs
 * engine checks (detect, handshake, plan-write dry run, self-test), previews and stages Heimdall
 * image mappings, builds lab test packages and records a safety confirmation snapshot. Several
 * handlers follow one path: build a plan with BuildAndRenderPlanAsync, pass it to a service or
 * adapter with the token prepared by BeginCancellableOperation, keep the result in a _last* field,
 * render it and save a log. Those _last* fields are the state shared between handlers, so a smoke
 * test or lab package reuses whatever plan, commands and snapshot earlier clicks produced.
 * Progress events from the two flash adapters are moved onto the UI thread and written to the log,
 * and closing the window cancels and disposes any pending operation's token source.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelriZa.UI.Models.Samsung;
using SelriZa.UI.Services.Samsung;

namespace SelriZa.UI.Views.Samsung;

public partial class SamsungFirmwareFlashWindow
{
    private const int MaxNativeRawChars = 2_000_000;
    private const int MaxSamsungLogBlocks = 2500;
    private int _logFlushScheduled;
    /// <summary>
    /// Set once in the constructor from its argument, which defaults to false.
    /// </summary>
    private readonly bool _licensedAccessGranted;
    /// <summary>
    /// Each service and adapter is created per window instance, so no state is shared between two
    /// open windows through these fields.
    /// </summary>
    private readonly ISamsungFirmwareAnalyzerService _analyzer = new SamsungFirmwareAnalyzerService();
    private readonly ISamsungFlashPlanService _planService = new SamsungFlashPlanService();
    private readonly ISamsungDownloadModeDetectionService _downloadModeDetectionService = new SamsungDownloadModeDetectionService();
    private readonly ISamsungFirmwareArchiveAnalyzerService _archiveAnalyzer = new SamsungFirmwareArchiveAnalyzerService();
    private readonly ISamsungPitAnalyzerService _pitAnalyzer = new SamsungPitAnalyzerService();
    private readonly ISamsungFlashCommandPlanBuilder _commandPlanBuilder = new SamsungFlashCommandPlanBuilder();
    /// <summary>
    /// Both this dry-run adapter and the external adapter below report through the same progress
    /// handler, subscribed in the constructor.
    /// </summary>
    private readonly ISamsungFlashEngineAdapter _flashEngineAdapter = new DryRunSamsungFlashEngineAdapter();
    private readonly ISamsungFlashEngineAdapter _externalEngineAdapter = new ExternalSamsungFlashEngineAdapter();
    private readonly ISamsungFlashOperationLogService _operationLogService = new SamsungFlashOperationLogService();
    private readonly ISamsungFlashSafetyChecklistService _safetyChecklistService = new SamsungFlashSafetyChecklistService();
    private readonly ISamsungExternalCommandBuilder _externalCommandBuilder = new SamsungExternalCommandBuilder();
    private readonly ISamsungRealFlashGateService _realFlashGateService = new SamsungRealFlashGateService();
    private readonly ISamsungFlashEngineResolver _engineResolver = new SamsungFlashEngineResolver();
    private readonly IHybridSamsungCliEngineAdapter _hybridCliEngineAdapter = new HybridSamsungCliEngineAdapter();
    private readonly ISamsungLabReadinessService _labReadinessService = new SamsungLabReadinessService();
    private readonly ISamsungLabTestPackageService _labTestPackageService = new SamsungLabTestPackageService();
    private readonly ISamsungRootPackageBuilderService _rootPackageBuilder = new SamsungRootPackageBuilderService();
    private readonly ISamsungRecoveryReadinessService _recoveryReadinessService = new SamsungRecoveryReadinessService();
    private readonly IHeimdallCliEngineAdapter _heimdallCliEngineAdapter = new HeimdallCliEngineAdapter();
    /// <summary>
    /// A ConcurrentQueue allows log lines to be enqueued from threads other than the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingLogLines = new();
    private readonly Dictionary<SamsungFirmwareSlot, string> _slotPaths = new();
    /// <summary>
    /// Starts as an empty array so Count checks work before the first scan; each completed scan
    /// replaces the whole list.
    /// </summary>
    private IReadOnlyList<SamsungDetectedDevice> _detectedDevices = Array.Empty<SamsungDetectedDevice>();
    private SamsungDetectedDevice? _selectedDetectedDevice;
    private string? _pitPath;
    private SamsungPitAnalysisResult? _lastPitAnalysis;
    /// <summary>
    /// Each _last* field holds the most recent result of one step and stays null until that step
    /// has run; later handlers read them instead of recomputing.
    /// </summary>
    private SamsungFlashPlan? _lastPlan;
    /// <summary>
    /// Written by the safety snapshot handler; its OperationId is reused when a lab test package is
    /// created.
    /// </summary>
    private SamsungFlashConfirmationSnapshot? _lastSnapshot;
    private SamsungExternalCommandPreview? _lastExternalCommandPreview;
    private SamsungRealFlashGate? _lastRealFlashGate;
    /// <summary>
    /// Reset to null whenever a new engine executable is chosen.
    /// </summary>
    private SamsungExternalEngineOptions? _lastExternalEngineOptions;
    private SamsungLabReadinessResult? _lastLabReadiness;
    private SamsungEngineDeviceCheckResult? _lastEngineDetectResult;
    private SamsungEngineDeviceCheckResult? _lastEngineHandshakeResult;
    private SamsungEngineDeviceCheckResult? _lastWritePipelineDryRunResult;
    private SamsungEngineDeviceCheckResult? _lastEngineSelfTestResult;
    private SamsungLabTestPackageResult? _lastLabTestPackageResult;
    private SamsungFlashExecutionResult? _lastExecutionResult;
    private SamsungRecoveryReadinessResult? _lastRecoveryReadiness;
    /// <summary>
    /// The staging handler reuses this preview through ??=, so staging works from the preview of an
    /// earlier click when one exists.
    /// </summary>
    private HeimdallCliPlanResult? _lastHeimdallPlanResult;
    /// <summary>
    /// Rebuilt on every successful scan from the PnP device IDs of the detected devices.
    /// </summary>
    private SamsungIdloRawResult? _lastIdloRaw;
    private IReadOnlyList<SamsungFirmwareArchiveAnalysis> _lastArchiveAnalyses = Array.Empty<SamsungFirmwareArchiveAnalysis>();
    /// <summary>
    /// Passed as-is into the smoke test request, so it carries the commands of whatever plan was
    /// last built.
    /// </summary>
    private IReadOnlyList<SamsungFlashCommand> _lastCommands = Array.Empty<SamsungFlashCommand>();
    private DateTime? _lastCancelRequestedAt;
    /// <summary>
    /// Handlers read this with ! right after calling BeginCancellableOperation; OnClosed cancels
    /// and disposes it if set.
    /// </summary>
    private CancellationTokenSource? _executionCancellation;

    public SamsungFirmwareFlashWindow(bool licensedAccessGranted = false)
    {
        _licensedAccessGranted = licensedAccessGranted;
        // Must run before any named control such as txtOperationLogPath is touched, because WPF
        // creates those controls here.
        InitializeComponent();
        SelriZa.UI.Services.DisplayLayoutHelper.ApplyAdaptiveWindowSize(this, 1180, 760, 760, 520);
        // Expert options start disabled for every new window.
        SetExpertOptionsEnabled(false);
        // One handler serves both adapters; it marshals each event to the UI thread before
        // touching controls.
        _flashEngineAdapter.ProgressChanged += FlashEngineAdapter_ProgressChanged;
        _externalEngineAdapter.ProgressChanged += FlashEngineAdapter_ProgressChanged;
        txtOperationLogPath.Text = "Log klasoru: " + _operationLogService.LogFolder;
        // Passing null renders the readiness panel before any check has produced a result.
        RenderLabReadiness(null);
        ResolveAndApplyDefaultEngine();
        // The first scan waits for Loaded so the window is shown first; ScanSamsungDevicesAsync
        // catches its own exceptions, so this async lambda does not throw from the scan.
        Loaded += async (_, _) =>
        {
            await ScanSamsungDevicesAsync(manual: false);
        };
        AppendLog("Samsung Yazilim Yukleme ekrani hazir.");
        AppendLog("Gercek yukleme Heimdall/Odin protokol CLI akisi ile final onaydan sonra calisir; Odin GUI otomasyonu kullanilmaz.");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancel comes before Dispose so awaited operations observe cancellation; both are skipped
        // when no operation was started.
        _executionCancellation?.Cancel();
        _executionCancellation?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// The scan traps its own exceptions, so this async void handler does not let scan errors
    /// escape.
    /// </summary>
    private async void BtnScanSamsungDevices_Click(object sender, RoutedEventArgs e)
    {
        await ScanSamsungDevicesAsync(manual: true);
    }

    private void BtnClearSamsungLog_Click(object sender, RoutedEventArgs e)
    {
        // One line is logged right after clearing, so the log is never left empty.
        txtSamsungLog.Document.Blocks.Clear();
        AppendLog("Log temizlendi.");
    }

    private void CmbDetectedSamsungDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The as-cast yields null when the selection is cleared, for example when ItemsSource is
        // reset during a scan, and rendering then empties the details text.
        _selectedDetectedDevice = cmbDetectedSamsungDevices.SelectedItem as SamsungDetectedDevice;
        RenderSelectedDetectedDevice();
    }

    /// <summary>
    /// Scans with an eight-second limit and reports one of four outcomes: none found, one or more
    /// candidates, timeout (state Unknown) or any other failure (state DriverIssue). On timeout the
    /// assignment to _detectedDevices never runs, so the previous list and combo items stay in
    /// place.
    /// </summary>
    private async Task ScanSamsungDevicesAsync(bool manual)
    {
        try
        {
            SetConnectionState(SamsungDeviceConnectionState.Searching, "Baglanti durumu: Taraniyor");
            AppendLog(manual ? "Cihaz taramasi basladi." : "Acilis cihaz taramasi basladi.");

            // The token source cancels itself after 8 seconds, which surfaces as the
            // OperationCanceledException handled below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            _detectedDevices = await _downloadModeDetectionService.DetectAsync(cts.Token);
            _lastIdloRaw = new SamsungIdloRawResult { DetectedPaths = _detectedDevices.Select(device => device.PnpDeviceId).ToList() };
            // Setting null before the new list makes the ComboBox rebuild its items even if the
            // service returns the same list instance.
            cmbDetectedSamsungDevices.ItemsSource = null;
            cmbDetectedSamsungDevices.ItemsSource = _detectedDevices;

            // With zero candidates the selection field is cleared explicitly and every status text
            // explains that nothing was found.
            if (_detectedDevices.Count == 0)
            {
                _selectedDetectedDevice = null;
                SetConnectionState(SamsungDeviceConnectionState.None, "Baglanti durumu: Samsung Download Mode cihazi bulunamadi");
                txtDetectedDeviceDetails.Text = "Samsung Download Mode cihazi bulunamadi. Cihazi Download Mode'a alin ve USB kablosunu kontrol edin.";
                txtDriverMessage.Text = "Driver/USB bilgisi alinamadi veya uygun aday bulunamadi.";
                AppendLog("Cihaz bulunamadi.");
                AppendLog("Bu fazda cihaza yazma yapilmadi.");
                return;
            }

            // Selecting index 0 raises SelectionChanged, which stores the first candidate and
            // renders its details.
            cmbDetectedSamsungDevices.SelectedIndex = 0;
            // With more than one candidate the state is MultipleCandidates and the count appears
            // in the message, e.g. three devices give a status naming 3 candidates; exactly one
            // gives Found.
            SetConnectionState(_detectedDevices.Count > 1 ? SamsungDeviceConnectionState.MultipleCandidates : SamsungDeviceConnectionState.Found,
                _detectedDevices.Count > 1 ? $"Baglanti durumu: {_detectedDevices.Count} aday bulundu" : "Baglanti durumu: Samsung adayi bulundu");
            foreach (var candidate in _detectedDevices)
            {
                // The wording of each log line depends on whether the candidate looks like it is
                // in Download Mode.
                AppendLog(candidate.IsLikelyDownloadMode
                    ? "Download Mode adayi bulundu: " + candidate.SelectionLabel
                    : "Samsung cihaz bulundu: " + candidate.SelectionLabel);
            }
            AppendLog("Bu fazda cihaza yazma yapilmadi.");
        }
        catch (OperationCanceledException)
        {
            SetConnectionState(SamsungDeviceConnectionState.Unknown, "Baglanti durumu: Tarama zaman asimina ugradi");
            AppendLog("Cihaz taramasi zaman asimina ugradi.");
        }
        catch
        {
            SetConnectionState(SamsungDeviceConnectionState.DriverIssue, "Baglanti durumu: Driver/USB bilgisi okunamadi");
            txtDriverMessage.Text = "Driver/USB bilgisi alinamadi.";
            AppendLog("Driver/USB bilgisi alinamadi.");
        }
    }

    /// <summary>
    /// Every state change, including Searching, also stamps the last scan time in local time.
    /// </summary>
    private void SetConnectionState(SamsungDeviceConnectionState state, string message)
    {
        txtConnectionState.Text = message;
        txtLastScanTime.Text = "Son tarama: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Searching gets one brush, Found and MultipleCandidates share a second, and None,
        // Unknown, DriverIssue and any other state fall to a third.
        txtConnectionState.Foreground = state switch
        {
            SamsungDeviceConnectionState.Searching => new SolidColorBrush(Color.FromRgb(147, 197, 253)),
            SamsungDeviceConnectionState.Found or SamsungDeviceConnectionState.MultipleCandidates => new SolidColorBrush(Color.FromRgb(134, 239, 172)),
            _ => new SolidColorBrush(Color.FromRgb(251, 113, 133))
        };
    }

    private void RenderSelectedDetectedDevice()
    {
        // Only the details text is cleared for a null device; the driver message keeps its
        // previous value.
        if (_selectedDetectedDevice is null)
        {
            txtDetectedDeviceDetails.Text = string.Empty;
            return;
        }

        var device = _selectedDetectedDevice;
        // The dash appears only when both IDs are blank; if just one is present the VID/PID line
        // is still built and FirstVisible handles the blank part.
        var vidPid = string.IsNullOrWhiteSpace(device.VendorId) && string.IsNullOrWhiteSpace(device.ProductId)
            ? "-"
            : $"VID:{FirstVisible(new[] { device.VendorId })} PID:{FirstVisible(new[] { device.ProductId })}";
        var port = string.IsNullOrWhiteSpace(device.ComPort) ? "-" : device.ComPort!;

        txtDetectedDeviceDetails.Text =
            $"Cihaz: {FirstVisible(new[] { device.DisplayName })}\n" +
            $"Port/COM: {port}\n" +
            $"USB: {vidPid}\n" +
            $"Manufacturer: {FirstVisible(new[] { device.Manufacturer })}\n" +
            $"Class/Service: {FirstVisible(new[] { device.ClassName })} / {FirstVisible(new[] { device.Service })}";
        txtDriverMessage.Text = device.DetectionMessage;
    }

    private void FlashEngineAdapter_ProgressChanged(object? sender, SamsungFlashProgressEvent e)
    {
        // Invoke runs synchronously on the UI thread, so the adapter's thread waits until the
        // progress bar and log are updated.
        Dispatcher.Invoke(() =>
        {
            progressDryRun.Value = e.Percent;
            // Error events get a prefix so they stand out in the log.
            var suffix = e.IsError ? "[HATA] " : string.Empty;
            AppendLog($"{suffix}{e.Stage}: {e.Message}");
        });
    }

    private void BtnSelectExternalEngine_Click(object sender, RoutedEventArgs e)
    {
        // SelectFile returns null when the dialog is cancelled, which leaves the current path and
        // engine choice untouched.
        var path = SelectFile("External engine|*.exe|Tum dosyalar|*.*");
        if (path is null)
        {
            return;
        }

        txtExternalEnginePath.Text = path;
        // Clearing the cached options makes the next read rebuild them from the new path before
        // the default engine is resolved again.
        _lastExternalEngineOptions = null;
        ResolveAndApplyDefaultEngine();
    }

    private async void BtnEngineSmokeTest_Click(object sender, RoutedEventArgs e)
    {
        var options = ReadAndRememberExternalEngineOptions();
        if (!options.IsConfigured)
        {
            // An empty path and a path to a missing file get different status messages.
            txtExternalEngineStatus.Text = string.IsNullOrWhiteSpace(options.ExecutablePath)
                ? "External engine yolu henuz ayarlanmadi."
                : "External engine dosyasi bulunamadi.";
            AppendLog(txtExternalEngineStatus.Text);
            return;
        }

        BeginCancellableOperation();
        // The request always uses SmokeTest mode; with no plan built yet, an empty plan is sent
        // together with the last commands, device, snapshot and preview.
        var request = new SamsungFlashExecutionRequest
        {
            EngineType = SamsungFlashEngineType.ExternalEngine,
            RealFlashMode = SamsungRealFlashMode.SmokeTest,
            ExternalEngineOptions = options,
            FlashPlan = _lastPlan ?? new SamsungFlashPlan(),
            Commands = _lastCommands,
            SelectedDevice = _selectedDetectedDevice,
            ConfirmationSnapshot = _lastSnapshot,
            ExternalCommandPreview = _lastExternalCommandPreview
        };

        try
        {
            // The external adapter runs first, then the hybrid CLI smoke test with the same token,
            // so one cancel stops whichever is running.
            var result = await _externalEngineAdapter.ExecuteAsync(request, _executionCancellation!.Token);
            var hybridResult = await _hybridCliEngineAdapter.RunSmokeTestAsync(options, _executionCancellation.Token);
            // The hybrid results are copied onto the options object, which
            // BuildExternalEngineStatus then uses to build the status text.
            options.HybridCliContractStatus = hybridResult.ContractStatus;
            options.HybridCliJsonLinesOk = hybridResult.JsonLinesOk;
            options.HybridCliLastResultCode = hybridResult.LastResultCode;
            options.HybridCliLastExitCode = hybridResult.LastExitCode;
            options.HybridCliSmokeTestResult = hybridResult.SmokeTestSummary;
            options.LowLevelWriteProvider = hybridResult.LowLevelWriteProvider;
            options.CapabilityMessage = hybridResult.Message;
            _lastExecutionResult = result;
            txtExternalEngineStatus.Text = BuildExternalEngineStatus(options, result.Message);
            AppendLog(options.CapabilityMessage);
            AppendLog("Hybrid CLI smoke: " + options.HybridCliSmokeTestResult);
            // The operation log is saved only when both runs finish without an exception.
            await SaveOperationLogAsync(result, SamsungFlashEngineType.ExternalEngine);
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message, separate from other failures.
            txtExternalEngineStatus.Text = "External engine smoke test kullanici tarafindan iptal edildi.";
            AppendLog(txtExternalEngineStatus.Text);
        }
        catch (Exception ex)
        {
            txtExternalEngineStatus.Text = "External engine smoke test tamamlanamadi: " + ex.Message;
            AppendLog(txtExternalEngineStatus.Text);
        }
    }

    private async void BtnEngineDeviceReadiness_Click(object sender, RoutedEventArgs e)
    {
        BeginCancellableOperation();
        // Detect and handshake run one after the other on the same token; only the handshake
        // result feeds the recovery view.
        _lastEngineDetectResult = await RunEngineDeviceCommandAsync("detect", null, _executionCancellation!.Token);
        _lastEngineHandshakeResult = await RunEngineDeviceCommandAsync("handshake", null, _executionCancellation.Token);
        RenderEngineDeviceReadiness();
        UpdateRecoveryFromResult(_lastEngineHandshakeResult);
        await RefreshLabReadinessAfterEngineDeviceCheckAsync();
        await SaveEngineDeviceCheckLogAsync("Engine detect/handshake read-only kontrolu tamamlandi.");
    }

    private async void BtnEngineDetect_Click(object sender, RoutedEventArgs e)
    {
        BeginCancellableOperation();
        // Runs detect alone, then updates rendering, recovery, lab readiness and the log in the
        // same order as the combined check.
        _lastEngineDetectResult = await RunEngineDeviceCommandAsync("detect", null, _executionCancellation!.Token);
        RenderEngineDeviceReadiness();
        UpdateRecoveryFromResult(_lastEngineDetectResult);
        await RefreshLabReadinessAfterEngineDeviceCheckAsync();
        await SaveEngineDeviceCheckLogAsync("Engine detect read-only kontrolu tamamlandi.");
    }

    private async void BtnEngineHandshake_Click(object sender, RoutedEventArgs e)
    {
        BeginCancellableOperation();
        // Same sequence as the detect handler, but with the handshake command.
        _lastEngineHandshakeResult = await RunEngineDeviceCommandAsync("handshake", null, _executionCancellation!.Token);
        RenderEngineDeviceReadiness();
        UpdateRecoveryFromResult(_lastEngineHandshakeResult);
        await RefreshLabReadinessAfterEngineDeviceCheckAsync();
        await SaveEngineDeviceCheckLogAsync("Engine handshake read-only kontrolu tamamlandi.");
    }

    private async void BtnEngineWritePipelineDryRun_Click(object sender, RoutedEventArgs e)
    {
        // A null plan returns before any token source is prepared, so nothing is cancellable for
        // that click.
        var plan = await BuildAndRenderPlanAsync(isStartDryRun: false);
        if (plan is null)
        {
            return;
        }

        BeginCancellableOperation();
        // The plan-write command receives the built plan; the other engine commands pass null.
        _lastWritePipelineDryRunResult = await RunEngineDeviceCommandAsync("plan-write", plan, _executionCancellation!.Token);
        RenderEngineDeviceReadiness();
        UpdateRecoveryFromResult(_lastWritePipelineDryRunResult);
        await RefreshLabReadinessAfterEngineDeviceCheckAsync();
        await SaveEngineDeviceCheckLogAsync("Engine write pipeline dry-run tamamlandi.");
    }

    private async void BtnEngineSelfTest_Click(object sender, RoutedEventArgs e)
    {
        BeginCancellableOperation();
        // Self-test updates only its own panel and the log; it does not touch recovery or lab
        // readiness.
        _lastEngineSelfTestResult = await RunEngineDeviceCommandAsync("self-test", null, _executionCancellation!.Token);
        RenderEngineSelfTest();
        await SaveEngineDeviceCheckLogAsync("Engine self-test ve GO/NO-GO kontrolu tamamlandi.");
    }

    private async void BtnHeimdallPlanPreview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Here the token source is prepared before the plan is built, unlike the
            // write-pipeline handler.
            BeginCancellableOperation();
            var plan = await BuildAndRenderPlanAsync(isStartDryRun: false);
            if (plan is null)
            {
                return;
            }

            // Heimdall options are built fresh on each click from the resolved executable and PIT
            // paths, with a 30-second timeout.
            var options = new HeimdallCliEngineOptions
            {
                ExecutablePath = ResolveHeimdallPath(),
                PitPath = ResolveHeimdallPitPath(),
                TimeoutSeconds = 30
            };

            _lastHeimdallPlanResult = await _heimdallCliEngineAdapter.BuildPlanPreviewAsync(options, plan, _executionCancellation!.Token);
            RenderHeimdallPlan(_lastHeimdallPlanResult);
            AppendLog("Heimdall PIT mapping / flash plan preview tamamlandi. Gercek flash calistirilmadi.");
            // The saved log message states that no data was written.
            await SaveEngineDeviceCheckLogAsync("Heimdall plan preview tamamlandi. NoDataWritten=true.");
        }
        catch (Exception ex)
        {
            txtHeimdallPlan.Text = "Heimdall plan preview olusturulamadi: " + ex.Message;
            AppendLog(txtHeimdallPlan.Text);
        }
    }

    private async void BtnHeimdallStageImages_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BeginCancellableOperation();
            var plan = await BuildAndRenderPlanAsync(isStartDryRun: false);
            if (plan is null)
            {
                return;
            }

            var options = new HeimdallCliEngineOptions
            {
                ExecutablePath = ResolveHeimdallPath(),
                PitPath = ResolveHeimdallPitPath(),
                TimeoutSeconds = 30
            };

            // A preview from an earlier click is kept; only when none exists is one built with the
            // current plan.
            _lastHeimdallPlanResult ??= await _heimdallCliEngineAdapter.BuildPlanPreviewAsync(options, plan, _executionCancellation!.Token);
            var heimdallPlan = _lastHeimdallPlanResult;

            // Staging reports progress through ReportHeimdallStagingProgress while it runs.
            var stagingResult = await _heimdallCliEngineAdapter.StageMappedImagesAsync(options, plan, _lastHeimdallPlanResult, _executionCancellation!.Token, ReportHeimdallStagingProgress);
            // The staging result is attached to the plan result, so RenderHeimdallPlan shows
            // mapping and staging together.
            heimdallPlan.StagingResult = stagingResult;
            RenderHeimdallPlan(_lastHeimdallPlanResult);
            AppendLog("Heimdall staging/decompress tamamlandi. Gercek flash calistirilmadi.");
            await SaveEngineDeviceCheckLogAsync("Heimdall staging/decompress tamamlandi. NoDataWritten=true.");
        }
        catch (OperationCanceledException)
        {
            // A cancelled staging run is shown in the recovery view as USER_ABORT.
            RenderRecoveryReadiness("USER_ABORT");
            AppendLog("Heimdall staging/decompress kullanici tarafindan iptal edildi.");
        }
        catch (Exception ex)
        {
            txtHeimdallPlan.Text = "Heimdall staging/decompress olusturulamadi: " + ex.Message;
            AppendLog(txtHeimdallPlan.Text);
        }
    }

    private async void BtnCreateLabTestPackage_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A plan stored earlier is used as-is; a new one is built only when none exists.
            var plan = _lastPlan ?? await BuildAndRenderPlanAsync(isStartDryRun: false);

            // The snapshot's OperationId ties the package to the confirmation; without a snapshot
            // a new GUID in "N" format (32 hex digits, no hyphens) is used.
            var operationId = _lastSnapshot?.OperationId ?? Guid.NewGuid().ToString("N");
            // CancellationToken.None is passed to both build and save, so the package step cannot
            // be cancelled from the window.
            var package = await BuildLabTestPackageAsync(operationId, plan, CancellationToken.None);
            _lastLabTestPackageResult = await _labTestPackageService.SaveAsync(package, CancellationToken.None);
            txtLabTestPackage.Text =
                $"Lab Test Paketi: {_lastLabTestPackageResult.PackagePath}\n" +
                $"SHA256: {_lastLabTestPackageResult.PackageSha256}\n" +
                $"SHA256 dosyasi: {_lastLabTestPackageResult.Sha256Path}\n" +
                "NoDataWritten=true";
            AppendLog("Lab test paketi olusturuldu: " + _lastLabTestPackageResult.PackagePath);
            // A synthetic dry-run result with exit code 0 and matching start and finish times is
            // logged so the package creation appears in the operation log.
            var execution = new SamsungFlashExecutionResult
            {
                IsDryRun = true,
                Success = true,
                Message = "Lab test paketi olusturuldu. Gercek flash/write yapilmadi.",
                StartedAt = DateTime.Now,
                FinishedAt = DateTime.Now,
                ExitCode = 0
            };
            await SaveOperationLogAsync(execution, SamsungFlashEngineType.ExternalEngine);
        }
        catch (Exception ex)
        {
            txtLabTestPackage.Text = "Lab test paketi olusturulamadi: " + ex.Message;
            AppendLog(txtLabTestPackage.Text);
        }
    }

    private async void BtnBuildSafetySnapshot_Click(object sender, RoutedEventArgs e)
    {
        // Building the plan does not itself store a snapshot. The snapshot is kept only in
        // _lastSnapshot below.
        var plan = await BuildAndRenderPlanAsync(isStartDryRun: false);
        if (plan is null)
        {
            return;
        }

        // IsChecked is a nullable bool, so comparing with true treats both unchecked and
        // indeterminate as not acknowledged.
        var checklist = _safetyChecklistService.BuildChecklist(
            _selectedDetectedDevice,
            plan,
            chkSafetyAcknowledge.IsChecked == true);
        // The snapshot combines device, plan, checklist and the expert model code text as
        // currently typed.
        _lastSnapshot = _safetyChecklistService.BuildSnapshot(
            _selectedDetectedDevice,
            plan,
            checklist,
            txtExpertModelCode.Text);
        // The text shows whether the checklist was complete, the snapshot's risk level and the
        // selected slots, joined with commas.
        txtSafetySnapshot.Text =
            $"OperationId: {_lastSnapshot.OperationId}\n" +
            $"Checklist complete: {FormatBool(checklist.IsComplete)}\n" +
            $"Risk: {_lastSnapshot.RiskLevel}\n" +
            $"Slots: {string.Join(", ", _lastSnapshot.SelectedSlots)}\n" +
            "Bu snapshot sadece log/confirm altyapisi icindir; gercek flash baslatmaz.";
        AppendLog("Final confirmation snapshot olusturuldu: " + _lastSnapshot.OperationId);
    }
}
