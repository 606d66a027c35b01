/*
 * Runs the window's device operations: media, WhatsApp and contact backups, restore from a chosen
 * folder, the device report, device list refresh and a background device monitor. The backup
 * handlers resolve the selected device, build a per-device folder under _backupFolderPath and move
 * slow service calls onto Task.Run, then write results to progressMain, txtProgressStatus and the
 * log on the UI thread. Restore and backup each keep a cancellation source that
 * BtnStopBackup_Click cancels, checking restore first. SetOperationRunningState sets
 * _isOperationRunning, and while it is set the monitor only sends heartbeats and does not poll.
 * Device lists from both refresh paths and from the monitor all pass through
 * ApplyConnectedDevices, and the snapshot signature keeps the monitor from reapplying an unchanged
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using SelriZa.Android.Services;
using SelriZa.Backup.Services;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.UI.Services;

namespace SelriZa.UI;

public partial class MainWindow
{

    private async void BtnBackupVideos_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            var selectedDevice = RequireSelectedDevice("Video yedekleme", true, false);

            // A null device means RequireSelectedDevice rejected the request, so nothing is
            // scanned and no folder is created.
            if (selectedDevice == null)
            {
                return;
            }

            Log("Video taraması başlatıldı...");

            // The per-device folder is created before scanning starts, so it exists even if the
            // scan then finds nothing.
            var deviceBackupFolder = _backupPathService.CreateDeviceBackupFolder(_backupFolderPath, selectedDevice);
            var backupTargetFolder = Path.Combine(deviceBackupFolder, "Videos");

            // The platform is tested inside the lambda, so the Apple or Android video scan runs
            // only when StartMediaBackupAsync calls it with its token. The final argument uses the
            // same Apple test.
            await StartMediaBackupAsync(
                "Video",
                "video",
                backupTargetFolder,
                cancellationToken => selectedDevice.Platform == DevicePlatform.Apple
                    ? _appleMediaService.GetVideoFiles(
                        selectedDevice,
                        UpdateMediaScanProgress,
                        cancellationToken)
                    : _androidMediaService.GetVideoFiles(
                        selectedDevice,
                        UpdateMediaScanProgress,
                        cancellationToken),
                selectedDevice.Platform == DevicePlatform.Apple);
        }
        catch (Exception ex)
        {
            Log("Video yedekleme hatası: " + ex.Message);
        }
    }

    private async void BtnBackupWhatsApp_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            var selectedDevice = RequireSelectedDevice("WhatsApp yedekleme", true, false);

            if (selectedDevice == null)
            {
                return;
            }

            Log("WhatsApp medya taraması başlatıldı...");

            var deviceBackupFolder = _backupPathService.CreateDeviceBackupFolder(_backupFolderPath, selectedDevice);
            var backupTargetFolder = Path.Combine(deviceBackupFolder, "WhatsApp");

            // The WhatsApp scan ignores the token and is always Android-based, so the final
            // argument is fixed at false.
            await StartMediaBackupAsync(
                "WhatsApp",
                "WhatsApp medya",
                backupTargetFolder,
                _ => _androidWhatsAppService.GetWhatsAppMediaFiles(selectedDevice),
                false);
        }
        catch (Exception ex)
        {
            Log("WhatsApp yedekleme hatası: " + ex.Message);
        }
    }

    private async void BtnBackupContacts_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedDevice = RequireSelectedDevice("Rehber yedekleme", false, true);

            if (selectedDevice == null)
            {
                return;
            }

            Log("Rehber yedekleme başlatıldı...");

            // The export writes to Contacts/contacts.json inside the device folder, and the export
            // call itself is given the full file path.
            var deviceBackupFolder = _backupPathService.CreateDeviceBackupFolder(_backupFolderPath, selectedDevice);
            var outputFolder = Path.Combine(deviceBackupFolder, "Contacts");
            var outputPath = Path.Combine(outputFolder, "contacts.json");

            // The export runs on a worker thread. Its Message is logged whatever the outcome, so a
            // failed export surfaces through the message rather than through the catch.
            var result = await Task.Run(() => _androidContactService.ExportContacts(
                selectedDevice,
                outputPath));

            Log(result.Message);
        }
        catch (Exception ex)
        {
            Log("Rehber yedekleme hatası: " + ex.Message);
        }
    }

    private async void BtnRestoreBackup_Click(
        object sender,
        RoutedEventArgs e)
    {
        // This call sits outside the try, unlike the backup handlers. A null result also gets a
        // warning box here.
        var selectedDevice = RequireSelectedDevice("Geri yükleme", false, false);

        if (selectedDevice == null)
        {
            System.Windows.MessageBox.Show(
                "Önce cihaz seçilmeli.",
                "Uyarı",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            return;
        }

        // Apple devices must pass the readiness check before the folder dialog opens, so the user
        // is not asked to pick a folder that could not be used.
        if (IsAppleDevice(selectedDevice) && !EnsureAppleDevicesReady(selectedDevice, true))
        {
            txtProgressStatus.Text = "Apple Devices kurulumu gerekli.";
            progressMain.IsIndeterminate = false;
            progressMain.Value = 0;
            return;
        }

        var dialog = new System.Windows.Forms.FolderBrowserDialog();

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        var selectedFolder = dialog.SelectedPath;

        Log("Seçilen geri yükleme klasörü: " + selectedFolder);

        try
        {
            // Any leftover source from an earlier run is disposed before a new one is created.
            // BtnStopBackup_Click treats a non-null _restoreCancelTokenSource as a running
            // restore.
            _restoreCancelTokenSource?.Dispose();
            _restoreCancelTokenSource = new CancellationTokenSource();

            SetOperationRunningState(true);

            progressMain.IsIndeterminate = true;
            progressMain.Value = 0;
            txtProgressStatus.Text = "Geri yükleme başlatılıyor...";
            txtRestoreCurrentFile.Text = "Son dosya: -";

            // Yielding at Background priority lets the indeterminate bar and the status text
            // render before the worker starts.
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

            var cancellationToken = _restoreCancelTokenSource.Token;

            // The whole restore runs on the thread pool, so every control update inside it has to
            // go through Dispatcher.Invoke.
            await Task.Run(() =>
            {
                // The Apple and non-Apple branches call the same RestoreFiles. The Apple branch
                // adds a null check that throws, and the exception reaches the general catch as a
                // failed restore.
                if (IsAppleDevice(selectedDevice))
                {
                if (_restoreService == null)
                {
                    throw new InvalidOperationException("Apple geri yükleme servisi hazır değil.");
                }

                var appleResult = _restoreService.RestoreFiles(
                    selectedDevice,
                    selectedFolder,
                    UpdateRestoreProgress,
                    cancellationToken);

                // Cancellation is treated as a stop whether it is seen on the token or reported by
                // the service through result.Cancelled.
                if (cancellationToken.IsCancellationRequested || appleResult.Cancelled)
                {
                    Dispatcher.Invoke(() =>
                    {
                        progressMain.IsIndeterminate = false;
                        progressMain.Value = 0;
                        txtProgressStatus.Text = "Geri yükleme durduruldu.";
                        txtRestoreCurrentFile.Text = "Son dosya: -";
                        Log("Geri yükleme kullanıcı tarafından durduruldu.");
                    });

                    return;
                }

                Dispatcher.Invoke(() =>
                {
                    progressMain.IsIndeterminate = false;
                    progressMain.Value = 100;
                    txtProgressStatus.Text = appleResult.Message;
                    Log(appleResult.Message);
                });

                return;
                }

                // The loop runs once: both paths end in break after reporting the outcome.
                while (true)
                {
                    var result = _restoreService!.RestoreFiles(selectedDevice, selectedFolder, UpdateRestoreProgress, cancellationToken);

                    if (cancellationToken.IsCancellationRequested || result.Cancelled)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            progressMain.IsIndeterminate = false;
                            progressMain.Value = 0;
                            txtProgressStatus.Text = "Geri yükleme durduruldu.";
                            Log("Geri yükleme kullanıcı tarafından durduruldu.");
                        });

                        break;
                    }

                    // On completion the success, failed and skipped counts go to the log, while
                    // the status line shows only the service message.
                    Dispatcher.Invoke(() =>
                    {
                        progressMain.IsIndeterminate = false;
                        progressMain.Value = 100;
                        txtProgressStatus.Text = result.Message;

                        Log(result.Message);
                        Log($"Başarılı: {result.SuccessCount}");
                        Log($"Hatalı: {result.FailedCount}");
                        Log($"Atlanan: {result.SkippedCount}");
                    });

                    break;
                }
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            progressMain.IsIndeterminate = false;
            progressMain.Value = 0;
            txtProgressStatus.Text = "Geri yükleme durduruldu.";
            txtRestoreCurrentFile.Text = "Son dosya: -";

            Log("Geri yükleme kullanıcı tarafından durduruldu.");
        }
        catch (Exception ex)
        {
            progressMain.IsIndeterminate = false;
            progressMain.Value = 0;
            txtProgressStatus.Text = "Geri yükleme tamamlanamadı.";

            Log("Geri yükleme hatası: " + ex.Message);
        }
        finally
        {
            // Nulling the source after disposal makes the Stop button fall through to the backup
            // token or report that nothing is running.
            _restoreCancelTokenSource?.Dispose();
            _restoreCancelTokenSource = null;

            SetOperationRunningState(false);
        }
    }

    /// <summary>
    /// Takes an already scanned file list and copies it into targetFolder on a worker thread, then
    /// reports the outcome on the calling UI thread. It logs failures instead of throwing.
    /// </summary>
    private async Task RunBackupAsync(
        List<FileItemInfo> files,
        string targetFolder,
        string title,
        CancellationToken cancellationToken,
        bool useSingleTransferChannel = false)
    {
        try
        {
            // An empty list returns before the progress bar is touched, so the bar keeps whatever
            // state the scan left on it.
            if (files.Count == 0)
            {
                Log(title + " için dosya bulunamadı.");
                return;
            }

            Log(title + " yedekleme başlatıldı.");
            Log($"Toplam dosya: {files.Count}");
            Log("Hedef klasör: " + targetFolder);

            if (useSingleTransferChannel)
            {
                Log("Apple medya aktarımı için stabil tek kanal modu aktif.");
            }

            progressMain.IsIndeterminate = false;
            txtProgressStatus.Text = "Yedekleme başlatıldı...";
            progressMain.Value = 0;

            // The single-channel path passes 1 as the final CopyFiles argument, and the other path
            // relies on the method's default. If the token is already cancelled, Task.Run throws
            // and the exception lands in the catch below.
            var result = await Task.Run(() => useSingleTransferChannel
                ? _backupService.CopyFiles(files, targetFolder, cancellationToken, 1)
                : _backupService.CopyFiles(files, targetFolder, cancellationToken), cancellationToken);

            // Both cancel signals are checked, because the copy may stop on the token without
            // throwing.
            if (cancellationToken.IsCancellationRequested || result.Cancelled)
            {
                txtProgressStatus.Text = "Yedekleme durduruldu";
                progressMain.IsIndeterminate = false;
                progressMain.Value = 0;
                Log("Yedekleme kullanıcı tarafından durduruldu.");
                return;
            }

            progressMain.IsIndeterminate = false;
            // The bar shows 100 only when result.Success is true. A partly failed copy resets it
            // to 0 while the message still reports the counts.
            progressMain.Value = result.Success ? 100 : 0;
            txtProgressStatus.Text = result.Message;

            Log(result.Message);

            if (!string.IsNullOrWhiteSpace(result.ErrorDetails))
            {
                Log("Aktarım hata detayı: " + result.ErrorDetails);
            }

            Log($"Başarılı: {result.CopiedFiles}");
            Log($"Hatalı: {result.FailedFiles}");
        }
        catch (Exception ex)
        {
            Log(title + " yedekleme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns a fixed folder on the user's desktop. CreateDirectory does nothing if the folder
    /// exists, so every call can safely ensure it is there.
    /// </summary>
    private string GetDefaultBackupRootPath()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var path = System.IO.Path.Combine(desktop, "EVVARA Backup");

        Directory.CreateDirectory(path);

        return path;
    }

    private void UpdateRestoreProgress(RestoreProgressInfo progress)
    {
        // Restore reports from its worker thread, as backup and scan do. Invoke, not BeginInvoke,
        // keeps every report ahead of the final status that the worker sets after it.
        if (!Dispatcher.CheckAccess())
        {
            // Re-entering through the dispatcher means the code below always runs on the UI
            // thread, where the controls can be touched.
            Dispatcher.Invoke(() => UpdateRestoreProgress(progress));
            return;
        }

        progressMain.IsIndeterminate = false;
        progressMain.Value = progress.Percent;

        txtProgressStatus.Text =
            $"Geri yükleniyor: {progress.ProcessedFiles} / {progress.TotalFiles} (%{progress.Percent}) | " +
            $"Kalan: {progress.RemainingFiles} | Hatalı: {progress.FailedCount}";

        // The current file takes precedence over the message. The prefix "Son dosya: " is 11
        // characters, so 82 + 11 = 93, close to the 94 allowed for a bare message.
        if (!string.IsNullOrWhiteSpace(progress.CurrentFile))
        {
            txtRestoreCurrentFile.Text = "Son dosya: " + ShortenStatusText(progress.CurrentFile, 82);
        }
        else if (!string.IsNullOrWhiteSpace(progress.Message))
        {
            txtRestoreCurrentFile.Text = ShortenStatusText(progress.Message, 94);
        }

        // The completed report replaces the per-file status line set above with totals, but leaves
        // the last file line as it was.
        if (progress.IsCompleted)
        {
            txtProgressStatus.Text =
                $"Geri yükleme tamamlandı. Toplam: {progress.TotalFiles}, " +
                $"Başarılı: {progress.SuccessCount}, Hatalı: {progress.FailedCount}, Atlanan: {progress.SkippedCount}";
        }
    }

    private void BtnStopBackup_Click(object sender, RoutedEventArgs e)
    {
        // Restore is checked first, so if both sources exist, one press cancels only the restore.
        if (_restoreCancelTokenSource != null)
        {
            Log("Aktif geri yükleme durduruluyor...");

            _restoreCancelTokenSource.Cancel();

            // The button is disabled after cancelling so repeated presses do nothing. The running
            // operation re-enables controls when it unwinds.
            btnStopBackup.IsEnabled = false;
            txtProgressStatus.Text = "Aktif geri yükleme durduruluyor...";
            return;
        }

        if (_backupCancelToken != null)
        {
            Log("Aktif tarama veya yedekleme durduruluyor...");

            _backupCancelToken.Cancel();

            btnStopBackup.IsEnabled = false;
            txtProgressStatus.Text = "Aktif tarama veya yedekleme durduruluyor...";
            return;
        }

        Log("Aktif bir islem yok.");
    }

    /// <summary>
    /// _isOperationRunning is set before any control changes, because the device monitor reads it
    /// from its own thread.
    /// </summary>
    private void SetOperationRunningState(bool isRunning)
    {
        _isOperationRunning = isRunning;
        // An available update overrides both the license and the running state, so every action
        // button ends up disabled while it is set.
        var allowMutatingActions = _hasLicensedAccess && !isRunning;

        if (_isUpdateAvailable)
        {
            allowMutatingActions = false;
        }

        // The panels follow the license and the running state but not the update flag, which is
        // applied separately just below.
        operationsPanel.IsEnabled = _hasLicensedAccess && !isRunning;
        dashboardPanel.IsEnabled = _hasLicensedAccess && !isRunning;

        if (_isUpdateAvailable)
        {
            operationsPanel.IsEnabled = false;
            dashboardPanel.IsEnabled = false;
        }

        btnBackupPhotos.IsEnabled = allowMutatingActions;
        btnBackupVideos.IsEnabled = allowMutatingActions;
        btnBackupContacts.IsEnabled = allowMutatingActions;
        btnRefreshDevices.IsEnabled = allowMutatingActions;
        btnVirusScan.IsEnabled = allowMutatingActions;
        btnDeviceReport.IsEnabled = allowMutatingActions;
        btnRestoreBackup.IsEnabled = allowMutatingActions;
        btnDeviceHardwareTest.IsEnabled = allowMutatingActions;
        btnHardwareTestLogAnalysis.IsEnabled = allowMutatingActions;
        btnFirmwareDownloadCenter.IsEnabled = allowMutatingActions;
        btnKnowledgeCenter.IsEnabled = allowMutatingActions;
        btnAppleServiceCenter.IsEnabled = allowMutatingActions;
        btnAndroidFaultAnalysis.IsEnabled = allowMutatingActions;
        btnAndroidToIphoneTransfer.IsEnabled = allowMutatingActions;
        btnSamsungFirmwareFlash.IsEnabled = allowMutatingActions;
        btnXiaomiFastbootFlash.IsEnabled = allowMutatingActions;
        btnMtkPartitionManager.IsEnabled = false;
        // Stop is enabled only while an operation runs, so it is off exactly when the action
        // buttons are on, unless the update flag disables both.
        btnStopBackup.IsEnabled = _hasLicensedAccess && isRunning;
    }

private async void BtnDeviceReport_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            var selectedDevice = RequireSelectedDevice("Cihaz raporu", false, true);

            if (selectedDevice == null)
            {
                return;
            }

            ClearLog();

            AppendRawLog("[*] Cihaz bilgileri okunuyor...\n");

            var adbInfoService = new SelriZa.Device.Services.AdbReadInfoService();
            // The ADB id is preferred, and DeviceId is used when it is blank. The same id feeds
            // both the info read and the storage read.
            var adbDeviceId = !string.IsNullOrWhiteSpace(selectedDevice.AdbDeviceId)
                ? selectedDevice.AdbDeviceId
                : selectedDevice.DeviceId;

            var info = await Task.Run(() => adbInfoService.Read(adbDeviceId));

            // A blank model or "-" is treated as "no device or no ADB access", and the report
            // stops before any panel field is overwritten.
            if (string.IsNullOrWhiteSpace(info.Model) || info.Model == "-")
            {
                AppendRawLog("[!] Cihaz bulunamadı veya ADB erişimi yok!\n");
                return;
            }

            // The storage read uses CancellationToken.None, so the Stop button cannot interrupt
            // it.
            var storageIdentity = await _storageIdentityReader.ReadAsync(adbDeviceId, CancellationToken.None);
            ApplyStorageIdentityToUi(storageIdentity);

            var reportText = await Task.Run(() => _deviceReportService.GenerateReport(
                selectedDevice,
                info,
                _backupFolderPath));

            // The name falls back to brand plus model. Trim removes the stray space when either
            // part is empty, for example brand "" with model "A1" gives "A1".
            txtDeviceName.Text = SelriZa.UI.Services.DeviceReportFormatter.FirstVisibleValue(
                info.DeviceName,
                $"{info.Brand} {info.Model}".Trim());
            // The mini label and the status bar copy the resolved name, so all three always show
            // the same text.
            txtConnectedDeviceMini.Text = txtDeviceName.Text;
            txtStatusConnectedDevice.Text = txtDeviceName.Text;
            txtManufacturer.Text = SelriZa.UI.Services.DeviceReportFormatter.FirstVisibleValue(info.Manufacturer, info.Brand);
            txtModel.Text = info.Model;
            txtSerialNumberPanel.Text = SelriZa.UI.Services.DeviceReportFormatter.FirstVisibleValue(
                info.SerialNumber,
                selectedDevice.SerialNumber,
                adbDeviceId);
            // A known platform from detection wins, and the value read over ADB is used only when
            // the platform is Unknown.
            txtPlatform.Text = selectedDevice.Platform != DevicePlatform.Unknown
                ? selectedDevice.Platform.ToString()
                : SelriZa.UI.Services.DeviceReportFormatter.FirstVisibleValue(info.Platform);
            txtDeviceVersion.Text = $"Android {info.AndroidVersion} (SDK {info.SdkVersion})";
            txtBaseband.Text = SelriZa.UI.Services.DeviceReportFormatter.FirstVisibleValue(info.BasebandVersion);
            txtImei1.Text = SelriZa.UI.Services.DeviceReportFormatter.FormatImeiValue(info.Imei1);
            txtImei2.Text = SelriZa.UI.Services.DeviceReportFormatter.FormatImeiValue(info.Imei2);
            txtBatteryStatusPanel.Text = SelriZa.UI.Services.DeviceReportFormatter.FormatBatteryIdentityValue(info);
            txtConnectionType.Text = GetConnectionSummary(selectedDevice);
            txtMediaAccess.Text = selectedDevice.HasMediaAccess ? "Aktif" : "Pasif";
            // Only the exact string "Granted" counts as root, and root is shown in red.
            txtAdbAccess.Text = info.RootAccess == "Granted" ? "ADB / Root" : "ADB";
            txtAdbAccess.Foreground = info.RootAccess == "Granted" ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.LimeGreen;
            txtBackupFolder.Text = "Yedek Klasörü: " + _backupFolderPath;
            SetRawLogText(SelriZa.UI.Services.DeviceReportFormatter.BuildDeviceReportLogText(
                selectedDevice,
                info,
                storageIdentity,
                reportText));
        }
        catch (Exception ex)
        {
            // The log is cleared first, so only the error remains and no half-written report is
            // left behind.
            ClearLog();
            AppendRawLog($"[HATA] {ex.Message}\n");
        }
    }

    private async void BtnRefreshDevices_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (!RequireLicensedAccess("Cihaz tarama"))
        {
            return;
        }

        // This check duplicates the one in RefreshConnectedDevicesAsync, so a second click while a
        // refresh runs also skips the log line and the tracking entry.
        if (_isDeviceRefreshRunning)
        {
            return;
        }

        try
        {
            Log("Cihaz tarama başlatıldı...");
            txtProgressStatus.Text = "Cihazlar taraniyor...";
            ActivityLogService.Track("Device", "Refresh", "Started", "Cihaz listesi yenileniyor.");
            await RefreshConnectedDevicesAsync(writeLog: true);
        }
        catch (Exception ex)
        {
            Log("Cihaz tarama hatası: " + ex.Message);
            ActivityLogService.Track("Device", "Refresh", "Failed", ex.Message);
        }
    }

    /// <summary>
    /// Does the same work as RefreshConnectedDevicesAsync but runs detection on the calling thread
    /// and has no re-entry guard.
    /// </summary>
    private void RefreshConnectedDevices(bool writeLog = true)
    {
        if (!_hasLicensedAccess)
        {
            return;
        }

        // A null result from detection is treated as an empty list, which leads
        // ApplyConnectedDevices to clear the selection.
        var onlineDevices = _deviceDetectionService.GetConnectedDevices() ?? new List<DeviceInfo>();
        ApplyConnectedDevices(onlineDevices, writeLog);
        _lastDeviceSnapshotSignature = BuildDeviceSnapshotSignature(onlineDevices);
    }

    private async Task RefreshConnectedDevicesAsync(bool writeLog = true)
    {
        if (!_hasLicensedAccess || _isDeviceRefreshRunning)
        {
            return;
        }

        // The flag and the disabled button together block a second refresh until the finally block
        // below runs.
        _isDeviceRefreshRunning = true;
        btnRefreshDevices.IsEnabled = false;

        try
        {
            // Detection runs on the thread pool, and the await resumes on the UI thread, so
            // ApplyConnectedDevices can touch the combo box directly.
            var onlineDevices = await Task.Run(() => _deviceDetectionService.GetConnectedDevices() ?? new List<DeviceInfo>());
            ApplyConnectedDevices(onlineDevices, writeLog);
            _lastDeviceSnapshotSignature = BuildDeviceSnapshotSignature(onlineDevices);
        }
        finally
        {
            _isDeviceRefreshRunning = false;
            // The button is re-enabled only when no operation is running, which matches what
            // SetOperationRunningState would set.
            btnRefreshDevices.IsEnabled = _hasLicensedAccess && !_isOperationRunning;

            if (!_isOperationRunning)
            {
                // The status is reset to idle only when nothing else owns the status line.
                txtProgressStatus.Text = "Hazır";
            }
        }
    }

    /// <summary>
    /// Replaces the shared device list, keeps the selection on the same physical device when
    /// possible, and pushes the choice through SetSelectedDevice. Callers must be on the UI thread.
    /// </summary>
    private void ApplyConnectedDevices(List<DeviceInfo> devices, bool writeLog)
    {
        _connectedDevices.Clear();
        _connectedDevices.AddRange(devices);
        // Cache entries for devices that disappeared are dropped right after the list changes, so
        // a reconnect starts with a fresh entry.
        TrimNotificationCleanupConnectionCache();

        // The flag makes CmbDevices_SelectionChanged ignore the selection changes caused by
        // rebinding. SetSelectedDevice is then called once, explicitly, with the caller's
        // writeLog.
        _isRefreshingDeviceList = true;
        // Setting the source to null first forces the combo box to re-read the list, because the
        // same list instance is assigned again.
        cmbDevices.ItemsSource = null;
        cmbDevices.ItemsSource = _connectedDevices;

        if (_connectedDevices.Count == 0)
        {
            cmbDevices.SelectedItem = null;
            // The flag is cleared before SetSelectedDevice in both branches, so any selection
            // event raised afterwards is handled normally.
            _isRefreshingDeviceList = false;
            SetSelectedDevice(null, writeLog);

            if (writeLog)
            {
                Log("Bağlı cihaz bulunamadı.");
            }

            return;
        }

        // The selection comes from the new list by identity, because the detection service returns
        // new DeviceInfo objects on each call.
        var preferredDevice = FindPreferredDevice();

        cmbDevices.SelectedItem = preferredDevice;
        _isRefreshingDeviceList = false;
        SetSelectedDevice(preferredDevice, writeLog);

        if (writeLog)
        {
            Log($"{_connectedDevices.Count} cihaz bulundu. İşlem yapacağınız cihazı seçebilirsiniz.");
            ActivityLogService.Track("Device", "Refresh", "Success", $"{_connectedDevices.Count} cihaz bulundu.", preferredDevice);
        }
    }

    /// <summary>
    /// Starts one background polling loop per call. StopDeviceMonitor runs first, so any earlier
    /// loop is cancelled before a new one begins.
    /// </summary>
    private void StartDeviceMonitor()
    {
        if (!_hasLicensedAccess)
        {
            return;
        }

        StopDeviceMonitor();

        _deviceMonitorCancellation = new CancellationTokenSource();
        var token = _deviceMonitorCancellation.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // While an operation runs, polling is skipped and only the current device gets
                    // heartbeats, every 5 seconds instead of 10.
                    if (_isOperationRunning)
                    {
                        if (_currentDevice?.HasAdbAccess == true)
                        {
                            SendHeartbeatToDevices(new[] { _currentDevice });
                        }

                        await Task.Delay(TimeSpan.FromSeconds(5), token);
                        continue;
                    }

                    var devices = _deviceDetectionService.GetConnectedDevices();
                    devices ??= new List<DeviceInfo>();

                    var snapshot = BuildDeviceSnapshotSignature(devices);

                    // The list is reapplied only when the signature changes, so a steady
                    // connection does not reset the combo box every 10 seconds.
                    if (!string.Equals(snapshot, _lastDeviceSnapshotSignature, StringComparison.Ordinal))
                    {
                        // Both the apply and the signature update run on the UI thread. The
                        // signature is stored only after the new list has been applied there.
                        Dispatcher.BeginInvoke(() =>
                        {
                            ApplyConnectedDevices(devices, writeLog: false);
                            _lastDeviceSnapshotSignature = snapshot;
                        });
                    }

                    if (_currentDevice?.HasAdbAccess == true)
                    {
                        SendHeartbeatToDevices(new[] { _currentDevice });
                    }

                    await Task.Delay(TimeSpan.FromSeconds(10), token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Task.Delay is the normal exit path when StopDeviceMonitor
                    // cancels the token.
                    break;
                }
                catch (Exception ex)
                {
                    var message = ex.Message;

                    // Only a message that differs from the previous error is logged, so a failure
                    // that repeats every cycle appears once until the message changes.
                    if (!string.Equals(message, _lastDeviceMonitorError, StringComparison.Ordinal))
                    {
                        _lastDeviceMonitorError = message;
                        Dispatcher.BeginInvoke(() => Log("Cihaz izleme hatasi: " + message));
                    }

                    try
                    {
                        // The loop still waits after an error, so a persistent failure retries
                        // every 10 seconds instead of spinning.
                        await Task.Delay(TimeSpan.FromSeconds(10), token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }, token);
    }

    private void StopDeviceMonitor()
    {
        if (_deviceMonitorCancellation == null)
        {
            return;
        }

        // Cancel comes before Dispose so that the loop's captured token observes the cancellation.
        // The loop ends at its next check or delay.
        _deviceMonitorCancellation.Cancel();
        _deviceMonitorCancellation.Dispose();
        _deviceMonitorCancellation = null;
    }

    private void SendHeartbeatToDevices(IEnumerable<DeviceInfo> devices)
    {
        // Devices without ADB access are skipped, and each send has its own try, so one failure
        // does not stop heartbeats to the others.
        foreach (var device in devices.Where(x => x.HasAdbAccess))
        {
            try
            {
                _helperSessionService.SendHeartbeat(device);
            }
            catch
            {
                // Heartbeat başarısız olursa ana tarama akışı durmamalı.
            }
        }
    }

    /// <summary>
    /// Builds an order-independent signature by sorting before joining. Devices A and B give
    /// "A…|B…" whether detection returned [A, B] or [B, A].
    /// </summary>
    private string BuildDeviceSnapshotSignature(IEnumerable<DeviceInfo> devices)
    {
        return string.Join(
            "|",
            devices
                .OrderBy(x => x.AdbDeviceId)
                .ThenBy(x => x.DeviceId)
                .ThenBy(x => x.ConnectionType)
                .Select(x => $"{x.AdbDeviceId}:{x.DeviceId}:{x.ConnectionType}:{x.IsAdbAvailable}:{x.IsMediaAccessAvailable}:{x.SerialNumber}"));
    }

    /// <summary>
    /// The key uses the session id if one is set, then the ADB id, then the device id. The "adb-"
    /// and "dev-" prefixes keep an ADB id from matching an equal device id; for example,
    /// AdbDeviceId "X" gives "adb-X".
    /// </summary>
    private string GetNotificationCleanupConnectionKey(DeviceInfo device)
    {
        if (!string.IsNullOrWhiteSpace(device.ConnectionSessionId))
        {
            return device.ConnectionSessionId;
        }

        if (!string.IsNullOrWhiteSpace(device.AdbDeviceId))
        {
            return "adb-" + device.AdbDeviceId;
        }

        if (!string.IsNullOrWhiteSpace(device.DeviceId))
        {
            return "dev-" + device.DeviceId;
        }

        // An empty key means the device cannot be tracked, and the trim below filters such keys
        // out.
        return string.Empty;
    }

    private void TrimNotificationCleanupConnectionCache()
    {
        // The set compares keys ignoring case, so a completed entry stored as "adb-x" survives
        // while "adb-X" is connected.
        var activeKeys = new HashSet<string>(
            _connectedDevices
                .Select(GetNotificationCleanupConnectionKey)
                .Where(x => !string.IsNullOrWhiteSpace(x)),
            StringComparer.OrdinalIgnoreCase);

        _notificationCleanupCompletedConnections.RemoveWhere(x => !activeKeys.Contains(x));
    }

    /// <summary>
    /// Keeps the previous selection if it is still connected. Otherwise it takes the first device
    /// that IsRealPhone accepts, then any first device, and returns null only for an empty list.
    /// </summary>
    private DeviceInfo? FindPreferredDevice()
    {
        if (_currentDevice != null)
        {
            var matchingDevice = _connectedDevices.FirstOrDefault(x => IsSameSelectedDevice(x, _currentDevice));

            if (matchingDevice != null)
            {
                return matchingDevice;
            }
        }

        return _connectedDevices.Where(IsRealPhone).FirstOrDefault() ?? _connectedDevices.FirstOrDefault();
    }

    /// <summary>
    /// Matches on any one shared identifier, checked in the order ADB id, device id, serial number,
    /// ignoring case. Blank values never match; for example, blank ADB ids with DeviceId "abc" and
    /// "ABC" give true.
    /// </summary>
    private bool IsSameSelectedDevice(DeviceInfo first, DeviceInfo second)
    {
        if (first == null || second == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(first.AdbDeviceId) &&
            !string.IsNullOrWhiteSpace(second.AdbDeviceId) &&
            string.Equals(first.AdbDeviceId, second.AdbDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(first.DeviceId) &&
            !string.IsNullOrWhiteSpace(second.DeviceId) &&
            string.Equals(first.DeviceId, second.DeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(first.SerialNumber) &&
            !string.IsNullOrWhiteSpace(second.SerialNumber) &&
            string.Equals(first.SerialNumber, second.SerialNumber, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private void CmbDevices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The license check runs before the refresh flag, so it is evaluated even for selection
        // changes caused by rebinding.
        if (!RequireLicensedAccess("Cihaz seçimi"))
        {
            return;
        }

        // Changes raised while ApplyConnectedDevices rebinds are ignored, because that method sets
        // the selection itself.
        if (_isRefreshingDeviceList)
        {
            return;
        }

        // A non-DeviceInfo or empty selection becomes null, which SetSelectedDevice receives as
        // "no device".
        SetSelectedDevice(cmbDevices.SelectedItem as DeviceInfo, true);
    }
}
