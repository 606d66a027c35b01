/*
 * Drives a WPF screen that scans a connected Apple device, shows the results and turns them into
 * saved or copied reports. A scan fills the shared _currentReport field, and every later action
 * reads or changes that same object: the Face ID live test, report generation, JSON saving and
 * clipboard copy. After any change to the report, RefreshDerivedReportData must run before
 * BindReport or a report builder, because they read the model, NAND and verification data it
 * derives. Two cancellation sources track the scan and the live test, and button states follow
 * from whether a report exists, generated text exists or a live test is running.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelriZa.Apple.Models;
using SelriZa.Apple.Services;

namespace SelriZa.UI.Views;

public partial class AppleHardwarePreAnalysisView : UserControl
{
    /// <summary>
    /// The single report every handler works on; null until the first scan succeeds, and replaced
    /// whole by each new scan.
    /// </summary>
    private AppleHardwareAnalysisReport? _currentReport;
    /// <summary>
    /// Cancellation source for the scan in progress; null when no scan is running, so the cancel
    /// handler then does nothing.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Cancellation source for the Face ID live test; it is non-null only while a test runs, and
    /// SetBusyState uses that to decide whether the stop button is enabled.
    /// </summary>
    private CancellationTokenSource? _faceIdLiveTestCts;
    private readonly AppleHardwareAnalysisService _analysisService = new();
    private readonly AppleHardwareReportService _reportService = new();
    private readonly AppleVerificationReportService _verificationReportService = new();
    private readonly AppleFaceIdLiveTestService _faceIdLiveTestService = new();
    private readonly AppleCliToolRunner _toolRunner = new();
    /// <summary>
    /// Text of the last customer or technical report shown; copy and text-save are enabled only
    /// while it holds non-blank text.
    /// </summary>
    private string _currentGeneratedReportText = string.Empty;
    /// <summary>
    /// Holds "customer" or "technical"; it picks the file name prefix when the generated text is
    /// saved.
    /// </summary>
    private string _currentGeneratedReportKind = string.Empty;
    /// <summary>
    /// Path of the last JSON save, passed into the technical report so that report can refer to the
    /// saved file; empty until the first save.
    /// </summary>
    private string _lastJsonReportPath = string.Empty;

    public AppleHardwarePreAnalysisView()
    {
        InitializeComponent();
        // Puts every label into its "-" placeholder state and disables all report buttons, since
        // no report exists yet.
        ResetUi();
    }

    /// <summary>
    /// Runs one scan of the connected device with a 30-second limit, stores the result as the
    /// current report, and then derives the extra data and binds it to the screen.
    /// </summary>
    private async void BtnScanDevice_Click(object sender, RoutedEventArgs e)
    {
        // Any earlier source is cancelled and released before a new one is made, so at most one
        // scan token is live.
        _scanCts?.Cancel();
        _scanCts?.Dispose();
        // The 30-second timeout and the cancel button both end up in the
        // OperationCanceledException branch below.
        _scanCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        try
        {
            SetBusyState(true);
            txtStatus.Text = "Apple cihaz taraniyor...";
            txtReportStatus.Text = "Baglanti ve temel cihaz bilgileri okunuyor.";
            Mouse.OverrideCursor = Cursors.Wait;

            var report = await _analysisService.AnalyzeConnectedDeviceAsync(_scanCts.Token);
            _currentReport = report;
            // Derived data must be built before binding, since BindReport reads ModelLookup,
            // NandDetails and the verification lists this fills in.
            RefreshDerivedReportData();
            BindReport(_currentReport);
            btnSaveReport.IsEnabled = true;
            // A report marked "Kismi Okuma" still binds and can be saved; only the status text
            // differs, saying some advanced fields timed out or were skipped.
            txtReportStatus.Text = string.Equals(report.OverallStatus, "Kismi Okuma", StringComparison.OrdinalIgnoreCase)
                ? "Temel cihaz bilgileri okundu. Bazi gelismis alanlar zaman asimina ugradi veya atlandi."
                : "Tarama tamamlandi. JSON kayit icin Rapor Kaydet kullanin.";
        }
        catch (OperationCanceledException)
        {
            txtStatus.Text = "Apple cihaz taramasi zaman asimina ugradi.";
            txtReportStatus.Text = "Tarama zaman asimi nedeniyle durduruldu.";
        }
        catch
        {
            txtStatus.Text = "Apple cihaz taramasi tamamlanamadi.";
            txtReportStatus.Text = "Tarama beklenmeyen bir hata nedeniyle durdu.";
        }
        finally
        {
            // The wait cursor and busy state are reset on every path, including cancellation and
            // failure.
            Mouse.OverrideCursor = null;
            SetBusyState(false);
            // The source is released and set to null, so a later cancel click finds nothing and
            // does nothing.
            _scanCts?.Dispose();
            _scanCts = null;
        }
    }

    /// <summary>
    /// Requests cancellation of the running scan; the awaiting scan handler then takes its
    /// cancellation branch and writes its own status text.
    /// </summary>
    private void BtnCancelScan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any exception raised by Cancel is ignored on purpose, leaving the handler silent in
            // that case.
            _scanCts?.Cancel();
            txtStatus.Text = "Apple cihaz taramasi iptal edildi.";
            txtReportStatus.Text = "Tarama iptal edildi.";
        }
        catch
        {
        }
    }

    /// <summary>
    /// Refreshes the Face ID data from the existing report, then, when a device id and the syslog
    /// tool are both available, runs a live syslog test and merges its result into the report.
    /// </summary>
    private async void BtnStartFaceIdTest_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReport == null)
        {
            ShowMessage("Face ID canli test icin once cihaz taranmalidir.", MessageBoxImage.Information);
            return;
        }

        // The passive probe reads only data already in the current report; it is stored only when
        // it is "Normal" or carries evidence, so an empty probe does not overwrite an earlier live
        // result.
        var passiveProbe = _faceIdLiveTestService.AnalyzePassiveSignals(_currentReport);
        if (string.Equals(passiveProbe.Status, "Normal", StringComparison.OrdinalIgnoreCase)
            || passiveProbe.EvidenceLines.Count > 0)
        {
            _currentReport.FaceIdLiveTest = passiveProbe;
            // The summary is re-applied and derived data rebuilt before binding, so the
            // verification items reflect the new FaceIdLiveTest value.
            _analysisService.ApplyFaceIdLiveTestSummary(_currentReport);
            RefreshDerivedReportData();
            BindReport(_currentReport);
            txtReportStatus.Text = "Face ID / TrueDepth pasif donanim verileri guncellendi. Canli test baslatiliyor.";
        }

        var udid = _currentReport.DeviceInfo?.UniqueDeviceId ?? string.Empty;
        // A blank id or the literal "Unknown" stops here; only the passive refresh above has
        // happened and no live test starts.
        if (string.IsNullOrWhiteSpace(udid) || udid == "Unknown")
        {
            txtFaceLiveStatus.Text = "Face ID Test Durumu: Pasif veri yenilendi";
            txtReportStatus.Text = "Face ID / TrueDepth pasif verileri yenilendi.";
            return;
        }

        // Without a resolvable idevicesyslog path the handler returns before any token is made, so
        // the button states stay as they were.
        if (!_toolRunner.TryGetToolPath("idevicesyslog", out var syslogPath))
        {
            txtFaceLiveStatus.Text = "Face ID Test Durumu: Arac eksik";
            return;
        }

        // An earlier test token is cancelled before being replaced, so only the newest test is
        // left running.
        _faceIdLiveTestCts?.Cancel();
        // The 45-second limit covers the whole RunAsync call, while the 12-second value is passed
        // to the service as a separate argument.
        _faceIdLiveTestCts = new CancellationTokenSource(TimeSpan.FromSeconds(45));

        try
        {
            btnStartFaceIdTest.IsEnabled = false;
            btnStopFaceIdTest.IsEnabled = true;
            btnStartFaceIdTest.Content = "Face ID Testi Calisiyor";
            txtFaceLiveStatus.Text = "Face ID Test Durumu: Canli syslog taramasi baslatildi";

            var liveResult = await _faceIdLiveTestService.RunAsync(
                udid,
                syslogPath,
                TimeSpan.FromSeconds(12),
                _faceIdLiveTestCts.Token);

            // The live result replaces the passive probe stored earlier, then goes through the
            // same summary, refresh and bind steps.
            _currentReport.FaceIdLiveTest = liveResult;
            _analysisService.ApplyFaceIdLiveTestSummary(_currentReport);
            RefreshDerivedReportData();
            BindReport(_currentReport);
            txtReportStatus.Text = "Face ID canli test sonucu guncellendi.";
        }
        catch (OperationCanceledException)
        {
            // Covers both the 45-second timeout and a press of the stop button.
            txtFaceLiveStatus.Text = "Face ID Test Durumu: Durduruldu";
        }
        catch
        {
            txtFaceLiveStatus.Text = "Face ID Test Durumu: Okunamadi";
        }
        finally
        {
            // The finally block puts the start and stop buttons back to idle and clears the token,
            // so SetBusyState again sees no running test.
            btnStartFaceIdTest.IsEnabled = _currentReport != null;
            btnStartFaceIdTest.Content = "Face ID Testi Baslat";
            btnStopFaceIdTest.IsEnabled = false;
            _faceIdLiveTestCts?.Dispose();
            _faceIdLiveTestCts = null;
        }
    }

    /// <summary>
    /// Stops the live test in two ways, by cancelling its token and by calling the service's Stop,
    /// then puts the buttons back to idle.
    /// </summary>
    private void BtnStopFaceIdTest_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _faceIdLiveTestCts?.Cancel();
            _faceIdLiveTestService.Stop();
            txtFaceLiveStatus.Text = "Face ID Test Durumu: Durduruldu";
        }
        catch
        {
        }
        finally
        {
            btnStopFaceIdTest.IsEnabled = false;
            btnStartFaceIdTest.IsEnabled = _currentReport != null;
        }
    }

    /// <summary>
    /// Rebuilds both reports, writes the whole report as indented JSON, then rebuilds the technical
    /// report so it points at the new file.
    /// </summary>
    private void BtnSaveReport_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReport == null)
        {
            ShowMessage("Kaydedilecek rapor bulunamadi.", MessageBoxImage.Information);
            return;
        }

        try
        {
            RefreshDerivedReportData();
            // Both reports are rebuilt before serializing so the JSON contains current text; at
            // this point the technical report still refers to the previous save path, or to none
            // on the first save.
            _currentReport.CustomerReport = _reportService.BuildCustomerReport(_currentReport);
            _currentReport.TechnicalReport = _reportService.BuildTechnicalReport(_currentReport, _lastJsonReportPath);
            var savedPath = SaveReportToDefaultLocation(_currentReport);
            _lastJsonReportPath = savedPath;
            // Rebuilt after saving so the in-memory technical report names the file just written;
            // the file itself keeps the version built on the line before the save.
            _currentReport.TechnicalReport = _reportService.BuildTechnicalReport(_currentReport, savedPath);
            txtReportStatus.Text = string.IsNullOrWhiteSpace(savedPath)
                ? "Rapor kaydedilemedi."
                : $"Rapor kaydedildi: {savedPath}";
        }
        catch
        {
            txtReportStatus.Text = "Rapor kaydedilemedi.";
            ShowMessage("JSON rapor kaydedilemedi.", MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds the customer report from freshly derived data and makes its plain text the current
    /// generated text, which enables copy and text-save.
    /// </summary>
    private void BtnGenerateCustomerReport_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReport == null)
        {
            ShowMessage("Rapor olusturmak icin once cihaz taranmalidir.", MessageBoxImage.Information);
            return;
        }

        RefreshDerivedReportData();
        _currentReport.CustomerReport = _reportService.BuildCustomerReport(_currentReport);
        _currentGeneratedReportText = _currentReport.CustomerReport.PlainTextReport;
        _currentGeneratedReportKind = "customer";
        txtGeneratedReport.Text = _currentGeneratedReportText;
        txtReportStatus.Text = "Musteri raporu olusturuldu.";
        btnCopyReport.IsEnabled = true;
        btnSaveTextReport.IsEnabled = true;
    }

    /// <summary>
    /// Same flow as the customer report, but the technical report also receives the last JSON path,
    /// which is empty until a JSON save has happened.
    /// </summary>
    private void BtnGenerateTechnicalReport_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReport == null)
        {
            ShowMessage("Rapor olusturmak icin once cihaz taranmalidir.", MessageBoxImage.Information);
            return;
        }

        RefreshDerivedReportData();
        _currentReport.TechnicalReport = _reportService.BuildTechnicalReport(_currentReport, _lastJsonReportPath);
        _currentGeneratedReportText = _currentReport.TechnicalReport.PlainTextReport;
        _currentGeneratedReportKind = "technical";
        txtGeneratedReport.Text = _currentGeneratedReportText;
        txtReportStatus.Text = "Teknik servis raporu olusturuldu.";
        btnCopyReport.IsEnabled = true;
        btnSaveTextReport.IsEnabled = true;
    }

    /// <summary>
    /// Copies whichever report was generated last; clipboard failures raised by the system are
    /// caught and reported in a dialog.
    /// </summary>
    private void BtnCopyReport_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentGeneratedReportText))
        {
            ShowMessage("Kopyalanacak rapor bulunamadi.", MessageBoxImage.Information);
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(_currentGeneratedReportText);
            txtReportStatus.Text = "Rapor panoya kopyalandi.";
        }
        catch
        {
            ShowMessage("Rapor panoya kopyalanamadi.", MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes the last generated text to a timestamped .txt file whose prefix depends on
    /// _currentGeneratedReportKind.
    /// </summary>
    private void BtnSaveTextReport_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentGeneratedReportText))
        {
            ShowMessage("Kaydedilecek metin raporu bulunamadi.", MessageBoxImage.Information);
            return;
        }

        try
        {
            var path = SaveGeneratedReportToDefaultLocation(_currentGeneratedReportText, _currentGeneratedReportKind);
            txtReportStatus.Text = $"Metin raporu kaydedildi: {path}";
        }
        catch
        {
            ShowMessage("Metin raporu kaydedilemedi.", MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the connection diagnostics and basic device fields, hands the detailed sections to
    /// BindPreAnalysis, and then enables the report actions.
    /// </summary>
    private void BindReport(AppleHardwareAnalysisReport report)
    {
        // Missing sections are replaced with fresh empty result objects so the binding below can
        // read their members without null checks.
        var deviceInfo = report.DeviceInfo ?? new AppleDeviceInfoResult();
        var preAnalysis = report.PreAnalysis ?? new AppleHardwarePreAnalysisResult();
        var connectionDiagnostic = report.ConnectionDiagnostic ?? new AppleConnectionDiagnosticResult();

        // A device error message takes priority over the report summary in the main status line.
        txtStatus.Text = string.IsNullOrWhiteSpace(deviceInfo.ErrorMessage)
            ? FirstNonEmpty(report.Summary, "Apple cihaz analizi tamamlandi.")
            : deviceInfo.ErrorMessage;

        txtConnectionToolsStatus.Text = $"Tools durumu: {FirstNonEmpty(connectionDiagnostic.RequiredToolsStatus, "-")}";
        txtConnectionDependencyStatus.Text = $"DLL bagimlilik durumu: {FirstNonEmpty(connectionDiagnostic.DependencyStatus, "-")}";
        txtConnectionServiceStatus.Text = $"Apple Mobile Device Service: {FirstNonEmpty(connectionDiagnostic.AppleMobileDeviceServiceStatus, "-")}";
        txtConnectionActiveProvider.Text = $"Aktif Provider: {FirstNonEmpty(connectionDiagnostic.ActiveProvider, "-")}";
        txtConnectionLibProviderStatus.Text = $"libimobiledevice: {FirstNonEmpty(connectionDiagnostic.LibimobileDeviceStatus, "-")}";
        txtConnectionPyProviderStatus.Text = $"pymobiledevice3: {FirstNonEmpty(connectionDiagnostic.PyMobileDevice3Status, "-")}";
        txtConnectionUsbMuxStatus.Text = $"usbmux / idevice_id: {FirstNonEmpty(connectionDiagnostic.UsbMuxStatus, "-")}";
        txtConnectionUdid.Text = $"UDID: {FirstNonEmpty(connectionDiagnostic.DeviceUdid, "-")}";
        txtConnectionPairStatus.Text = $"Pair / Trust: {FirstNonEmpty(connectionDiagnostic.PairStatus, "-")} / {FirstNonEmpty(connectionDiagnostic.TrustStatus, "-")}";
        txtConnectionLockdownStatus.Text = $"Lockdown: {FirstNonEmpty(connectionDiagnostic.LockdownStatus, "-")}";
        txtConnectionIdeviceInfoStatus.Text = $"ideviceinfo: {FirstNonEmpty(connectionDiagnostic.IdeviceInfoStatus, "-")}";
        txtConnectionFailureStage.Text = $"Failure Stage: {FirstNonEmpty(connectionDiagnostic.FailureStage, "-")}";
        // Lists the suggested fixes separated by " | " when there are any; otherwise falls back to
        // the overall diagnostic message.
        txtConnectionSuggestedFixes.Text = connectionDiagnostic.SuggestedFixes.Count > 0
            ? $"Cozum onerisi: {string.Join(" | ", connectionDiagnostic.SuggestedFixes)}"
            : $"Cozum onerisi: {FirstNonEmpty(connectionDiagnostic.OverallMessage, "-")}";

        txtDeviceName.Text = $"Cihaz Adi: {FirstNonEmpty(deviceInfo.DeviceName, "-")}";
        // The model line prefers the looked-up marketing name, then product type, then model
        // number, then "-".
        txtModel.Text = $"Device Model: {FirstNonEmpty(report.ModelLookup?.MarketingName, deviceInfo.ProductType, deviceInfo.ModelNumber, "-")}";
        txtIosVersion.Text = $"iOS Surumu: {BuildVersionText(deviceInfo)}";
        txtSerialNumber.Text = $"Serial Number: {FirstNonEmpty(deviceInfo.SerialNumber, "-")}";
        txtUdid.Text = $"UDID: {FirstNonEmpty(deviceInfo.UniqueDeviceId, "-")}";
        txtEcid.Text = $"ECID: {FirstNonEmpty(deviceInfo.Ecid, "-")}";
        txtImei.Text = $"IMEI: {FirstNonEmpty(deviceInfo.Imei, "-")}";
        txtBaseband.Text = $"Baseband: {FirstNonEmpty(deviceInfo.BasebandVersion, "-")}";
        txtWifiAddress.Text = $"Wi-Fi Address: {FirstNonEmpty(deviceInfo.WifiAddress, "-")}";
        txtBluetoothAddress.Text = $"Bluetooth Address: {FirstNonEmpty(deviceInfo.BluetoothAddress, "-")}";
        txtDiskCapacity.Text = $"Hard Disk Capacity: {BuildDiskText(deviceInfo)}";
        txtConnectionMode.Text = $"Baglanti: {FirstNonEmpty(deviceInfo.ConnectionMode, "-")}";
        // A false pair flag is shown as undetermined rather than as a failure, and a false trust
        // flag as trust being needed.
        txtPairStatus.Text = $"Pair: {(deviceInfo.IsPaired ? "Eslesti" : "Belirsiz")}";
        txtTrustStatus.Text = $"Trust: {(deviceInfo.IsTrusted ? "Guven verildi" : "Guven gerekli")}";
        txtToolsStatus.Text = $"Tools: {BuildToolsStatusText(report)}";
        // ReadOverallStatus is preferred, and DiagnosticsStatus is used only when it is blank.
        txtDiagnosticsStatus.Text = $"Genel Okuma: {FirstNonEmpty(deviceInfo.ReadOverallStatus, deviceInfo.DiagnosticsStatus, "-")}";
        txtMobileGestaltStatus.Text = $"MobileGestalt: {FirstNonEmpty(deviceInfo.MobileGestaltStatus, "-")}";
        txtIORegistryStatus.Text = $"IORegistry: {FirstNonEmpty(deviceInfo.IORegistryStatus, "-")}";
        txtSourceIdeviceInfoStatus.Text = $"ideviceinfo: {FirstNonEmpty(deviceInfo.IdeviceInfoStatus, "-")}";
        txtSourceMobileGestaltStatus.Text = $"MobileGestalt: {FirstNonEmpty(deviceInfo.MobileGestaltStatus, "-")}";
        txtSourceIORegistryStatus.Text = $"IORegistry: {FirstNonEmpty(deviceInfo.IORegistryStatus, "-")}";
        txtSourceGasGaugeStatus.Text = $"Diagnostics GasGauge: {FirstNonEmpty(deviceInfo.DiagnosticsGasGaugeStatus, "-")}";
        txtSourceNandStatus.Text = $"Diagnostics NAND / Crash: {FirstNonEmpty(deviceInfo.DiagnosticsNandStatus, "-")} / {FirstNonEmpty(deviceInfo.CrashPanicStatus, "-")}";

        BindPreAnalysis(preAnalysis, report);

        btnGenerateCustomerReport.IsEnabled = true;
        btnGenerateTechnicalReport.IsEnabled = true;
        btnSaveReport.IsEnabled = true;
        // Enabled on every bind; when this runs during a live test, that handler's finally block
        // resets the button afterwards.
        btnStartFaceIdTest.IsEnabled = true;
        btnStartFaceIdTest.Content = "Face ID Testi Baslat";
        // Copy and text-save stay tied to whether generated text exists, so a new scan does not
        // disable them while old text is still present.
        btnCopyReport.IsEnabled = !string.IsNullOrWhiteSpace(_currentGeneratedReportText);
        btnSaveTextReport.IsEnabled = !string.IsNullOrWhiteSpace(_currentGeneratedReportText);
    }

    /// <summary>
    /// Fills the battery, storage, connectivity, crash/panic, biometric, live Face ID and
    /// verification sections, merging passive biometric data with live test results.
    /// </summary>
    private void BindPreAnalysis(AppleHardwarePreAnalysisResult preAnalysis, AppleHardwareAnalysisReport report)
    {
        var battery = preAnalysis.Battery ?? new AppleBatteryAnalysisResult();
        var storage = preAnalysis.Storage ?? new AppleStorageAnalysisResult();
        var connectivity = preAnalysis.Connectivity ?? new AppleConnectivityAnalysisResult();
        var crashPanic = preAnalysis.CrashPanicCollection ?? new AppleCrashPanicCollectionResult();
        var panicLink = preAnalysis.PanicHardwareLink ?? new ApplePanicHardwareLinkResult();
        var biometric = preAnalysis.BiometricCamera ?? new AppleBiometricCameraAnalysisResult();
        var faceLive = report.FaceIdLiveTest ?? new AppleFaceIdLiveTestResult();
        var nand = report.NandDetails ?? new AppleNandDetailsResult();

        // ResolveBiometricField lets a "Normal" live value override the passive one, and otherwise
        // keeps the passive value unless it is blank or unreadable.
        var resolvedFaceIdStatus = ResolveBiometricField(biometric.FaceIdStatus, faceLive.FaceIdStatus);
        var resolvedFrontCameraStatus = ResolveBiometricField(biometric.TrueDepthStatus, faceLive.InfraredCameraStatus, faceLive.InfraredDotMatrixStatus);
        // This value comes from the passive front-camera status plus the live infrared camera
        // status, and it is written to the front-camera line below.
        var resolvedRearCameraStatus = ResolveBiometricField(biometric.FrontCameraStatus, faceLive.InfraredCameraStatus);

        // The line is shown if any of the four battery values exists. Example: HealthPercent null
        // and ChargePercent 80 gives "Saglik yuzdesi cihazdan donmedi / Sarj %80"; with only
        // CycleCount set it shows the first part alone.
        txtBatteryHealth.Text = (battery.HealthPercent ?? battery.ChargePercent ?? battery.CycleCount ?? battery.DesignCapacity) is not null
            ? $"Battery Life: {(battery.HealthPercent is not null ? $"%{battery.HealthPercent:0.##}" : battery.ChargePercent is not null ? $"Saglik yuzdesi cihazdan donmedi / Sarj %{battery.ChargePercent:0.##}" : "Saglik yuzdesi cihazdan donmedi")}"
            : "Battery Life: Okunamadi";
        txtBatteryCycle.Text = battery.CycleCount is not null
            ? $"Charge Times: {battery.CycleCount}"
            : "Charge Times: Okunamadi";
        txtBatteryCapacity.Text = $"Actual / Design / Full Charge: {FormatBatteryCapacity(battery)}";
        txtBatterySerial.Text = $"Battery Serial: {FirstNonEmpty(battery.BatterySerialNumber, "Okunamadi")}";
        txtBatteryStatus.Text = $"Durum: {FirstNonEmpty(battery.Status, "-")}";
        txtBatterySummary.Text = $"Ozet: {FirstNonEmpty(battery.Summary, "-")}";

        txtChargeConnected.Text = $"External Connected: {FormatNullableBool(battery.ExternalConnected)}";
        // An explicit ChargeMode wins; otherwise the IsCharging flag is shown as yes, no or
        // unreadable.
        txtChargeIsCharging.Text = $"Charge Mode: {FirstNonEmpty(battery.ChargeMode, FormatNullableBool(battery.IsCharging))}";
        txtChargeTemperature.Text = battery.Temperature is not null
            ? $"Temperature: {battery.Temperature:0.##} C"
            : "Temperature: Okunamadi";
        txtChargeVoltage.Text = battery.Voltage is not null
            ? $"Instant Voltage: {battery.Voltage:0.###} V"
            : "Instant Voltage: Okunamadi";
        txtChargeBootVoltage.Text = battery.BootVoltage is not null
            ? $"Boot Voltage: {battery.BootVoltage:0.###} V"
            : "Boot Voltage: Okunamadi";
        txtChargeAmperage.Text = battery.InstantAmperage is not null
            ? $"Instant Amperage: {battery.InstantAmperage:0} mA"
            : "Instant Amperage: Okunamadi";

        // Storage values fall back to the raw device info when the storage analysis did not fill
        // them.
        var storageTotal = storage.TotalDiskCapacity ?? report.DeviceInfo?.TotalDiskCapacity;
        var storageFree = storage.AvailableDiskCapacity ?? report.DeviceInfo?.AvailableDiskCapacity;
        // Used space is derived only when both totals are known, clamped at zero. Example: total
        // 128,000,000,000 and free 32,000,000,000 give used 96,000,000,000.
        var storageUsed = storage.UsedDiskCapacity ?? (storageTotal is not null && storageFree is not null
            ? Math.Max(0, storageTotal.Value - storageFree.Value)
            : null);
        // The percentage is derived only for a positive total, rounded to two places; in the
        // example above, 96/128 gives 75.
        var storageUsedPercent = storage.UsedPercent ?? (storageTotal is > 0 && storageUsed is not null
            ? Math.Round(storageUsed.Value / (double)storageTotal.Value * 100, 2)
            : null);
        // "Kisitli / Okunamadi" is shown as "Kismi Okuma" when any capacity is known or NAND
        // details are not "Okunamadi"; every other status passes through unchanged.
        var effectiveStorageStatus = string.Equals(storage.Status, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase)
            && (storageTotal is not null || storageFree is not null || !string.Equals(nand.Status, "Okunamadi", StringComparison.OrdinalIgnoreCase))
                ? "Kismi Okuma"
                : storage.Status;

        // Falls back to the NAND storage size and then to "Bilinmiyor" when FormatBytes yields
        // nothing.
        txtStorageTotal.Text = $"Storage Size: {FirstNonEmpty(FormatBytes(storageTotal), nand.StorageSize, "Bilinmiyor")}";
        txtStorageFree.Text = $"Available: {FormatBytes(storageFree)}";
        txtStorageUsed.Text = $"Used: {FormatBytes(storageUsed)}";
        txtStorageUsage.Text = storageUsedPercent is not null
            ? $"Used Percent: %{storageUsedPercent:0.##}"
            : "Used Percent: Okunamadi";
        txtStorageStatus.Text = $"Durum: {FirstNonEmpty(effectiveStorageStatus, "-")}";
        txtStorageNandWarning.Text = $"NAND/storage uyari: {BuildNandWarningText(storage)}";
        txtNandDetails.Text = $"Hard Disk Type / Chip / Vendor: {FirstNonEmpty(nand.HardDiskType, "-")} / {FirstNonEmpty(nand.ChipId, "-")} / {FirstNonEmpty(nand.VendorName, "-")}";
        txtNandFirmware.Text = $"Firmware / Marketing / Serial: {FirstNonEmpty(nand.FirmwareVersion, "-")} / {FirstNonEmpty(nand.NandMarketingName, "-")} / {FirstNonEmpty(nand.SerialNumber, "-")}";

        txtConnectivityImei.Text = $"IMEI: {FirstNonEmpty(connectivity.Imei, "Unknown")} ({FirstNonEmpty(connectivity.ImeiStatus, "-")})";
        txtConnectivityMeid.Text = $"MEID: {FirstNonEmpty(connectivity.Meid, "Unknown")}";
        txtConnectivityBaseband.Text = $"Baseband: {FirstNonEmpty(connectivity.BasebandVersion, "Unknown")} ({FirstNonEmpty(connectivity.BasebandStatus, "-")})";
        txtConnectivityActivation.Text = $"Activation: {FirstNonEmpty(connectivity.ActivationState, "Unknown")} ({FirstNonEmpty(connectivity.ActivationStatus, "-")})";
        txtConnectivityRegion.Text = $"Region: {FirstNonEmpty(connectivity.RegionInfo, "Unknown")}";
        txtConnectivityCarrier.Text = $"Carrier: {FirstNonEmpty(connectivity.CarrierInfo, "Unknown")}";
        txtConnectivityWifi.Text = $"Wi-Fi MAC: {FirstNonEmpty(connectivity.WifiAddress, "Unknown")} ({FirstNonEmpty(connectivity.WifiStatus, "-")})";
        txtConnectivityBluetooth.Text = $"Bluetooth MAC: {FirstNonEmpty(connectivity.BluetoothAddress, "Unknown")} ({FirstNonEmpty(connectivity.BluetoothStatus, "-")})";
        txtConnectivityCellular.Text = $"Cellular: {FormatCellularCapability(connectivity.CellularCapable)}";
        txtConnectivityStatus.Text = $"Durum: {FirstNonEmpty(connectivity.Status, "-")}";
        txtConnectivityWarnings.Text = connectivity.Warnings.Count > 0
            ? $"Uyarilar: {string.Join(" | ", connectivity.Warnings)}"
            : "Uyarilar: -";

        // Counts are shown together with the collector status; only the file name of the latest
        // panic path is displayed.
        txtCrashPanicCounts.Text = $"Crash/Panic: {crashPanic.CrashLogCount} crash, {crashPanic.PanicLogCount} panic ({FirstNonEmpty(crashPanic.Status, "-")})";
        txtCrashPanicLatest.Text = $"Son panic: {FirstNonEmpty(GetFileName(crashPanic.LatestPanicFile), "-")}";
        txtPanicCategory.Text = $"Panic kategori: {FirstNonEmpty(panicLink.PanicCategory, "-")} | Guven: {panicLink.PanicConfidence}";
        txtPanicMatchedAreas.Text = panicLink.MatchedHardwareAreas.Count > 0
            ? $"Eslesen alanlar: {string.Join(", ", panicLink.MatchedHardwareAreas)}"
            : "Eslesen alanlar: -";

        txtFaceIdStatus.Text = $"Face ID / TrueDepth: {FirstNonEmpty(resolvedFaceIdStatus, "-")} / {FirstNonEmpty(resolvedFrontCameraStatus, "-")}";
        txtTouchIdStatus.Text = $"Touch ID: {FirstNonEmpty(biometric.TouchIdStatus, "-")}";
        txtFrontCameraStatus.Text = $"On kamera: {FirstNonEmpty(resolvedRearCameraStatus, "-")}";
        txtRearCameraStatus.Text = $"Arka kamera: {FirstNonEmpty(biometric.RearCameraStatus, "-")}";

        // Evidence from the passive and live sources is merged, blank lines are dropped,
        // case-insensitive duplicates removed and at most 8 lines kept, passive lines first.
        var combinedEvidence = biometric.EvidenceLines
            .Concat(faceLive.EvidenceLines)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        txtBiometricEvidence.Text = combinedEvidence.Count > 0
            ? $"Evidence: {string.Join(" | ", combinedEvidence)}"
            : "Evidence: -";

        // Here the live test value comes first and the resolved passive value acts as the
        // fallback, reversing the order used above.
        var faceLiveFaceId = ResolveBiometricField(faceLive.FaceIdStatus, resolvedFaceIdStatus);
        var faceLiveInfrared = ResolveBiometricField(faceLive.InfraredCameraStatus, resolvedFrontCameraStatus);
        var faceLiveDotMatrix = ResolveBiometricField(faceLive.InfraredDotMatrixStatus, resolvedFrontCameraStatus);
        var faceLiveDistance = ResolveBiometricField(faceLive.DistanceSensorStatus, resolvedFrontCameraStatus);

        // If the live status or either resolved passive status is "Normal", the block below sets
        // all seven biometric display values to "Normal".
        var allEssentialParts = string.Equals(faceLive.Status, "Normal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(resolvedFaceIdStatus, "Normal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(resolvedFrontCameraStatus, "Normal", StringComparison.OrdinalIgnoreCase);

        if (allEssentialParts)
        {
            resolvedFaceIdStatus = "Normal";
            resolvedFrontCameraStatus = "Normal";
            resolvedRearCameraStatus = "Normal";
            faceLiveFaceId = "Normal";
            faceLiveInfrared = "Normal";
            faceLiveDotMatrix = "Normal";
            faceLiveDistance = "Normal";
        }

        // The test status line also reads "Normal" in that case, whatever the live status string
        // says.
        txtFaceLiveStatus.Text = $"Face ID Test Durumu: {FirstNonEmpty(allEssentialParts ? "Normal" : faceLive.Status, "-")}";
        txtFaceLiveFaceId.Text = $"Face ID: {FirstNonEmpty(faceLiveFaceId, "-")}";
        txtFaceLiveInfrared.Text = $"Infrared Camera: {FirstNonEmpty(faceLiveInfrared, "-")} / Serial: {FirstNonEmpty(faceLive.InfraredCameraSerial, "-")}";
        txtFaceLiveDotMatrix.Text = $"Infrared Dot Matrix: {FirstNonEmpty(faceLiveDotMatrix, "-")} / Serial: {FirstNonEmpty(faceLive.InfraredDotMatrixSerial, "-")}";
        txtFaceLiveDistance.Text = $"Distance Sensor: {FirstNonEmpty(faceLiveDistance, "-")} / Serial: {FirstNonEmpty(faceLive.DistanceSensorSerial, "-")}";
        txtFaceLiveWifiBt.Text = $"Wi-Fi / Bluetooth: {FirstNonEmpty(faceLive.WifiStatus, "-")} / {FirstNonEmpty(faceLive.BluetoothStatus, "-")}";

        // Counts the verification items per result category; RefreshDerivedReportData must run
        // first so these lists are current.
        txtVerificationSummary.Text = $"Verification ozet: {BuildVerificationSummary(report)}";
        txtOnlineRequired.Text = report.OnlineRequiredItems.Count > 0
            ? $"Online Query gerekli alanlar: {string.Join(", ", report.OnlineRequiredItems)}"
            : "Online Query gerekli alanlar: -";
        txtPartsServiceHistoryNote.Text = "Apple Parts and Service History bilgisi cihazin Ayarlar > Genel > Hakkinda ekranindan ayrica dogrulanmalidir.";
    }

    /// <summary>
    /// Sets every label to its placeholder, disables all action buttons and clears the
    /// generated-report state and the last JSON path; _currentReport itself is left as it is.
    /// </summary>
    private void ResetUi()
    {
        txtStatus.Text = "Apple cihaz taramasi hazir.";
        txtConnectionToolsStatus.Text = "Tools durumu: -";
        txtConnectionDependencyStatus.Text = "DLL bagimlilik durumu: -";
        txtConnectionServiceStatus.Text = "Apple Mobile Device Service: -";
        txtConnectionActiveProvider.Text = "Aktif Provider: -";
        txtConnectionLibProviderStatus.Text = "libimobiledevice: -";
        txtConnectionPyProviderStatus.Text = "pymobiledevice3: -";
        txtConnectionUsbMuxStatus.Text = "usbmux / idevice_id: -";
        txtConnectionUdid.Text = "UDID: -";
        txtConnectionPairStatus.Text = "Pair / Trust: -";
        txtConnectionLockdownStatus.Text = "Lockdown: -";
        txtConnectionIdeviceInfoStatus.Text = "ideviceinfo: -";
        txtConnectionFailureStage.Text = "Failure Stage: -";
        txtConnectionSuggestedFixes.Text = "Cozum onerisi: -";
        // Fixed checklist for when another desktop tool can see the device and this one cannot:
        // device listing, pair validation, ProductType, the device service and missing DLLs.
        txtConnectionDebugNote.Text = "3uTools cihazi goruyor ama SelriZa gormuyorsa: idevice_id cihaz goruyor mu, idevicepair validate basarili mi, ideviceinfo ProductType donduruyor mu, Apple Mobile Device Service calisiyor mu, DLL bagimliligi eksik mi?";
        txtDeviceName.Text = "Cihaz Adi: -";
        txtModel.Text = "Device Model: -";
        txtIosVersion.Text = "iOS Surumu: -";
        txtSerialNumber.Text = "Serial Number: -";
        txtUdid.Text = "UDID: -";
        txtEcid.Text = "ECID: -";
        txtImei.Text = "IMEI: -";
        txtBaseband.Text = "Baseband: -";
        txtWifiAddress.Text = "Wi-Fi Address: -";
        txtBluetoothAddress.Text = "Bluetooth Address: -";
        txtDiskCapacity.Text = "Hard Disk Capacity: -";
        txtConnectionMode.Text = "Baglanti: -";
        txtPairStatus.Text = "Pair: -";
        txtTrustStatus.Text = "Trust: -";
        txtToolsStatus.Text = "Tools: -";
        txtDiagnosticsStatus.Text = "Genel Okuma: -";
        txtMobileGestaltStatus.Text = "MobileGestalt: -";
        txtIORegistryStatus.Text = "IORegistry: -";
        txtSourceIdeviceInfoStatus.Text = "ideviceinfo: -";
        txtSourceMobileGestaltStatus.Text = "MobileGestalt: -";
        txtSourceIORegistryStatus.Text = "IORegistry: -";
        txtSourceGasGaugeStatus.Text = "Diagnostics GasGauge: -";
        txtSourceNandStatus.Text = "Diagnostics NAND / Crash: -";
        txtBatteryHealth.Text = "Battery Life: -";
        txtBatteryCycle.Text = "Charge Times: -";
        txtBatteryCapacity.Text = "Actual / Design / Full Charge: -";
        txtBatterySerial.Text = "Battery Serial: -";
        txtBatteryStatus.Text = "Durum: -";
        txtBatterySummary.Text = "Ozet: -";
        txtChargeConnected.Text = "External Connected: -";
        txtChargeIsCharging.Text = "Charge Mode: -";
        txtChargeTemperature.Text = "Temperature: -";
        txtChargeVoltage.Text = "Instant Voltage: -";
        txtChargeBootVoltage.Text = "Boot Voltage: -";
        txtChargeAmperage.Text = "Instant Amperage: -";
        txtStorageTotal.Text = "Storage Size: -";
        txtStorageFree.Text = "Available: -";
        txtStorageUsed.Text = "Used: -";
        txtStorageUsage.Text = "Used Percent: -";
        txtStorageStatus.Text = "Durum: -";
        txtStorageNandWarning.Text = "NAND/storage uyari: -";
        txtNandDetails.Text = "Hard Disk Type / Chip / Vendor: -";
        txtNandFirmware.Text = "Firmware / Marketing / Serial: -";
        txtConnectivityImei.Text = "IMEI: -";
        txtConnectivityMeid.Text = "MEID: -";
        txtConnectivityBaseband.Text = "Baseband: -";
        txtConnectivityActivation.Text = "Activation: -";
        txtConnectivityRegion.Text = "Region: -";
        txtConnectivityCarrier.Text = "Carrier: -";
        txtConnectivityWifi.Text = "Wi-Fi MAC: -";
        txtConnectivityBluetooth.Text = "Bluetooth MAC: -";
        txtConnectivityCellular.Text = "Cellular: -";
        txtConnectivityStatus.Text = "Durum: -";
        txtConnectivityWarnings.Text = "Uyarilar: -";
        txtCrashPanicCounts.Text = "Crash/Panic: -";
        txtCrashPanicLatest.Text = "Son panic: -";
        txtPanicCategory.Text = "Panic kategori: -";
        txtPanicMatchedAreas.Text = "Eslesen alanlar: -";
        txtFaceIdStatus.Text = "Face ID / TrueDepth: -";
        txtTouchIdStatus.Text = "Touch ID: -";
        txtFrontCameraStatus.Text = "On kamera: -";
        txtRearCameraStatus.Text = "Arka kamera: -";
        txtBiometricEvidence.Text = "Evidence: -";
        txtFaceLiveStatus.Text = "Face ID Test Durumu: -";
        txtFaceLiveFaceId.Text = "Face ID: -";
        txtFaceLiveInfrared.Text = "Infrared Camera: -";
        txtFaceLiveDotMatrix.Text = "Infrared Dot Matrix: -";
        txtFaceLiveDistance.Text = "Distance Sensor: -";
        txtFaceLiveWifiBt.Text = "Wi-Fi / Bluetooth: -";
        txtVerificationSummary.Text = "Verification ozet: -";
        txtOnlineRequired.Text = "Online Query gerekli alanlar: -";
        txtPartsServiceHistoryNote.Text = "Apple Parts and Service History bilgisi cihazin Ayarlar > Genel > Hakkinda ekranindan ayrica dogrulanmalidir.";
        txtGeneratedReport.Text = "Musteri veya teknik servis raporu burada gosterilecektir.";
        txtReportStatus.Text = "Henuz rapor olusturulmadi.";
        btnSaveReport.IsEnabled = false;
        btnGenerateCustomerReport.IsEnabled = false;
        btnGenerateTechnicalReport.IsEnabled = false;
        btnCopyReport.IsEnabled = false;
        btnSaveTextReport.IsEnabled = false;
        btnStartFaceIdTest.IsEnabled = false;
        btnStopFaceIdTest.IsEnabled = false;
        _currentGeneratedReportText = string.Empty;
        _currentGeneratedReportKind = string.Empty;
        _lastJsonReportPath = string.Empty;
    }

    /// <summary>
    /// Enables or disables the buttons for a running scan; outside a scan, each report action
    /// depends on a report or generated text existing.
    /// </summary>
    private void SetBusyState(bool isBusy)
    {
        btnScanDevice.IsEnabled = !isBusy;
        btnCancelScan.IsEnabled = isBusy;
        btnSaveReport.IsEnabled = !isBusy && _currentReport != null;
        btnGenerateCustomerReport.IsEnabled = !isBusy && _currentReport != null;
        btnGenerateTechnicalReport.IsEnabled = !isBusy && _currentReport != null;
        btnCopyReport.IsEnabled = !isBusy && !string.IsNullOrWhiteSpace(_currentGeneratedReportText);
        btnSaveTextReport.IsEnabled = !isBusy && !string.IsNullOrWhiteSpace(_currentGeneratedReportText);
        btnStartFaceIdTest.IsEnabled = !isBusy && _currentReport != null;
        if (isBusy)
        {
            btnStartFaceIdTest.Content = "Face ID Testi Baslat";
        }

        // The stop button stays enabled after a scan only if a live test token still exists.
        btnStopFaceIdTest.IsEnabled = !isBusy && _faceIdLiveTestCts != null;
    }

    /// <summary>
    /// Rebuilds the derived sections of the current report and does nothing when no report exists.
    /// Order matters: ModelLookup and NandDetails are built first because BuildVerificationItems
    /// takes them, and the online-required list is taken from the finished verification items.
    /// </summary>
    private void RefreshDerivedReportData()
    {
        if (_currentReport == null)
        {
            return;
        }

        _currentReport.ModelLookup = _verificationReportService.BuildModelLookup(_currentReport.DeviceInfo);
        _currentReport.NandDetails = _verificationReportService.BuildNandDetails(_currentReport.DeviceInfo, _currentReport.DiagnosticsData);
        _currentReport.VerificationItems = _verificationReportService.BuildVerificationItems(
            _currentReport,
            _currentReport.NandDetails,
            _currentReport.ModelLookup,
            _currentReport.FaceIdLiveTest);
        _currentReport.OnlineRequiredItems = _verificationReportService.BuildOnlineRequiredItems(_currentReport.VerificationItems);
    }

    /// <summary>
    /// Serializes the whole report as indented JSON into a fixed folder under the user's desktop
    /// and returns the full path.
    /// </summary>
    private static string SaveReportToDefaultLocation(AppleHardwareAnalysisReport report)
    {
        var directory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "EVVARA Backup",
            "AppleHardwareReports");
        // CreateDirectory does nothing if the folder already exists, so it is safe to call on
        // every save.
        System.IO.Directory.CreateDirectory(directory);

        // The name has one-second resolution, so two saves in the same second write to the same
        // file and the later one replaces it.
        var fileName = $"apple-hardware-{DateTime.Now:yyyyMMdd-HHmmss}.json";
        var path = System.IO.Path.Combine(directory, fileName);
        var json = JsonSerializer.Serialize(report, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        System.IO.File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Writes the report text as UTF-8 to the same folder as the JSON saves; any kind other than
    /// "technical", including empty, gets the customer prefix.
    /// </summary>
    private static string SaveGeneratedReportToDefaultLocation(string reportText, string reportKind)
    {
        var directory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "EVVARA Backup",
            "AppleHardwareReports");
        System.IO.Directory.CreateDirectory(directory);

        var prefix = string.Equals(reportKind, "technical", StringComparison.OrdinalIgnoreCase)
            ? "apple-technical-report"
            : "apple-customer-report";
        var fileName = $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.txt";
        var path = System.IO.Path.Combine(directory, fileName);
        System.IO.File.WriteAllText(path, reportText, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Example: "17.2" with build "21C62" gives "17.2 (21C62)"; a blank build gives the version
    /// alone, and both blank give "-".
    /// </summary>
    private static string BuildVersionText(AppleDeviceInfoResult deviceInfo)
    {
        if (string.IsNullOrWhiteSpace(deviceInfo.ProductVersion) &&
            string.IsNullOrWhiteSpace(deviceInfo.BuildVersion))
        {
            return "-";
        }

        return string.IsNullOrWhiteSpace(deviceInfo.BuildVersion)
            ? deviceInfo.ProductVersion
            : $"{deviceInfo.ProductVersion} ({deviceInfo.BuildVersion})";
    }

    /// <summary>
    /// Needs at least one of the two capacities; a missing one shows as "Bilinmiyor" through
    /// FormatBytes.
    /// </summary>
    private static string BuildDiskText(AppleDeviceInfoResult deviceInfo)
    {
        if (deviceInfo.TotalDiskCapacity == null && deviceInfo.AvailableDiskCapacity == null)
        {
            return "Okunamadi";
        }

        return $"{FormatBytes(deviceInfo.AvailableDiskCapacity)} bos / {FormatBytes(deviceInfo.TotalDiskCapacity)} toplam";
    }

    /// <summary>
    /// Counts exact, case-sensitive matches of four result strings; items with any other result are
    /// in none of the counts.
    /// </summary>
    private static string BuildVerificationSummary(AppleHardwareAnalysisReport report)
    {
        if (report.VerificationItems == null || report.VerificationItems.Count == 0)
        {
            return "Verification item uretilmedi.";
        }

        var normal = report.VerificationItems.Count(item => item.Result == "Normal");
        var check = report.VerificationItems.Count(item => item.Result == "Kontrol Gerek");
        var suspicious = report.VerificationItems.Count(item => item.Result == "Sorun Suphesi");
        var query = report.VerificationItems.Count(item => item.Result == "Online Query gerekli");
        return $"Normal {normal}, Kontrol {check}, Sorun Suphesi {suspicious}, Online Query {query}";
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or TB is reached. Example: 1536 gives "1.5
    /// KB"; null, zero or negative gives "Bilinmiyor".
    /// </summary>
    private static string FormatBytes(long? bytes)
    {
        if (bytes == null || bytes <= 0)
        {
            return "Bilinmiyor";
        }

        double value = bytes.Value;
        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:0.##} {suffixes[index]}";
    }

    /// <summary>
    /// Returns "Hazir" only when ready with no missing tools, the message or "Kisitli" when nothing
    /// is missing but it is not ready, and otherwise lists the missing tools.
    /// </summary>
    private static string BuildToolsStatusText(AppleHardwareAnalysisReport report)
    {
        if (report.ToolAvailability == null)
        {
            return "-";
        }

        if (report.ToolAvailability.IsReady && report.ToolAvailability.MissingTools.Count == 0)
        {
            return "Hazir";
        }

        if (report.ToolAvailability.MissingTools.Count == 0)
        {
            return FirstNonEmpty(report.ToolAvailability.Message, "Kisitli");
        }

        return $"Eksik: {string.Join(", ", report.ToolAvailability.MissingTools)}";
    }

    /// <summary>
    /// An ActualCapacity above 100 is shown as a capacity. Otherwise a CurrentCapacity of 100 or
    /// less is read as a charge percent when DesignCapacity exceeds 500. Example: ActualCapacity
    /// null, CurrentCapacity 87 and DesignCapacity 3279 give "Sarj %87".
    /// </summary>
    private static string FormatBatteryCapacity(AppleBatteryAnalysisResult battery)
    {
        var actual = battery.ActualCapacity is > 100
            ? $"Actual {battery.ActualCapacity:0.##}"
            : battery.CurrentCapacity is <= 100 && battery.DesignCapacity is > 500
                ? $"Sarj %{battery.CurrentCapacity:0.##}"
                : battery.CurrentCapacity is not null
                    ? $"Actual {battery.CurrentCapacity:0.##}"
                    : "Actual ?";
        var design = battery.DesignCapacity is not null ? $"Design {battery.DesignCapacity:0.##}" : "Design ?";
        // Full charge and raw max are shown only above 500; smaller values count as unavailable.
        var full = battery.FullChargeCapacity is > 500
            ? $"FullCharge {battery.FullChargeCapacity:0.##}"
            : battery.AppleRawMaxCapacity is > 500
                ? $"RawMax {battery.AppleRawMaxCapacity:0.##}"
                : "RawMax/FullCharge ?";
        return $"{actual} / {design} / {full}";
    }

    /// <summary>
    /// Maps null to "Okunamadi", true to "Evet" and false to "Hayir".
    /// </summary>
    private static string FormatNullableBool(bool? value)
    {
        if (value == null)
        {
            return "Okunamadi";
        }

        return value.Value ? "Evet" : "Hayir";
    }

    /// <summary>
    /// Lists the storage warnings when there are any, and otherwise shows the NAND warning level or
    /// "-".
    /// </summary>
    private static string BuildNandWarningText(AppleStorageAnalysisResult storage)
    {
        if (storage.Warnings.Count == 0)
        {
            return FirstNonEmpty(storage.NandWarningLevel, "-");
        }

        return string.Join(" | ", storage.Warnings);
    }

    /// <summary>
    /// Null means the capability was not read, so it is shown as limited or unreadable rather than
    /// as Wi-Fi only.
    /// </summary>
    private static string FormatCellularCapability(bool? value)
    {
        if (value == null)
        {
            return "Kisitli / Okunamadi";
        }

        return value.Value ? "Cellular" : "Wi-Fi only";
    }

    /// <summary>
    /// Merges one stored status with one or more live statuses. Example: current "Sorun Suphesi"
    /// and live "Normal" give "Normal"; current "Okunamadi" and live "Kontrol Gerek" give "Kontrol
    /// Gerek"; current blank and live (null, "X") give "X".
    /// </summary>
    private static string ResolveBiometricField(string? currentValue, params string?[] liveValues)
    {
        // Any live "Normal" wins, whatever the current value holds.
        if (liveValues.Any(value => string.Equals(value, "Normal", StringComparison.OrdinalIgnoreCase)))
        {
            return "Normal";
        }

        // "Kontrol Gerek" from any live value wins only when the current value is blank or one of
        // the three unreadable markers.
        if ((string.IsNullOrWhiteSpace(currentValue)
            || string.Equals(currentValue, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase)
            || string.Equals(currentValue, "Okunamadi", StringComparison.OrdinalIgnoreCase)
            || string.Equals(currentValue, "Veri yakalanamadi", StringComparison.OrdinalIgnoreCase))
            && liveValues.Any(value => string.Equals(value, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase)))
        {
            return "Kontrol Gerek";
        }

        if (string.IsNullOrWhiteSpace(currentValue)
            || string.Equals(currentValue, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase)
            || string.Equals(currentValue, "Okunamadi", StringComparison.OrdinalIgnoreCase)
            || string.Equals(currentValue, "Veri yakalanamadi", StringComparison.OrdinalIgnoreCase))
        {
            // An unreadable current value is replaced by the first non-blank live value, if there
            // is one.
            var liveResolved = liveValues.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (!string.IsNullOrWhiteSpace(liveResolved))
            {
                return liveResolved!;
            }
        }

        // A readable current value is kept unchanged, and null becomes empty.
        return currentValue ?? string.Empty;
    }

    /// <summary>
    /// Returns empty for a blank path, so FirstNonEmpty callers fall through to their default.
    /// </summary>
    private static string GetFileName(string? path)
    {
        return string.IsNullOrWhiteSpace(path) ? string.Empty : System.IO.Path.GetFileName(path) ?? string.Empty;
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or empty when none is;
    /// callers end the list with a literal default such as "-".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the hosting window as the dialog owner when the control is inside one, and otherwise
    /// shows an unowned message box.
    /// </summary>
    private void ShowMessage(string message, MessageBoxImage icon)
    {
        var owner = Window.GetWindow(this);
        if (owner != null)
        {
            MessageBox.Show(owner, message, "Apple Donanim On Analizi", MessageBoxButton.OK, icon);
            return;
        }

        MessageBox.Show(message, "Apple Donanim On Analizi", MessageBoxButton.OK, icon);
    }
}
