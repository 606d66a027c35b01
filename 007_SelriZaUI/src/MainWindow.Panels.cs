/*
 * Fills the main window's device panels from the selected device, then runs a background load that
 * reads ADB details and a device photo and applies them only if that device is still selected.
 * SetSelectedDevice sets _currentDevice first. RequireSelectedDevice later hands that same object
 * to the button handlers. _deviceOverviewCancellation ties each selection to its pending overview
 * load, so a newer or cleared selection cancels the older work. Small helpers turn a DeviceInfo
 * into title, version and connection text for both the status labels and the overview card. The
 * button handlers check license, selection and access, then run a hardware test, export or install
 * a bundled diagnostic APK, or open a thermal monitor window.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Services;
using SelriZa.UI.Services;
using SelriZa.UI.Views;

namespace SelriZa.UI;

public partial class MainWindow
{
    /// <summary>
    /// Central entry point for changing the selection: a null device clears every panel to
    /// placeholders, and a non-null device fills the labels synchronously and starts the
    /// asynchronous overview load. writeLog defaults to true and only controls the log line and
    /// activity record at the end, so callers can refresh the panels silently.
    /// </summary>
    private void SetSelectedDevice(DeviceInfo? device, bool writeLog = true)
    {
        // The field is assigned before anything else, because LoadDeviceOverviewDetailsAsync
        // compares its device against _currentDevice by reference after each await to decide
        // whether its results are still wanted.
        _currentDevice = device;

        if (device is null)
        {
            // Cancelling and nulling the source here stops a load started for the previous device;
            // even if that load is past its token checks, its reference comparison fails because
            // _currentDevice is now null.
            _deviceOverviewCancellation?.Cancel();
            _deviceOverviewCancellation = null;
            ResetDeviceOverview();

            txtDeviceName.Text = "-";
            txtConnectedDeviceMini.Text = "-";
            txtStatusConnectedDevice.Text = "-";
            txtDevicePresenceStatus.Text = "Cihaz yok";
            devicePresenceBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 41, 55));
            devicePresenceBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));
            devicePresenceDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(127, 142, 164));
            StopDevicePresencePulse();
            txtManufacturer.Text = "-";
            txtModel.Text = "-";
            txtSerialNumberPanel.Text = "-";
            txtPlatform.Text = "-";
            txtConnectionType.Text = "-";
            txtDeviceVersion.Text = "-";
            txtBaseband.Text = "-";
            txtImei1.Text = "-";
            txtImei2.Text = "-";
            txtBatteryStatusPanel.Text = "-";
            txtMediaAccess.Text = "-";
            txtAdbAccess.Text = "-";
            // The backup folder line is rebuilt on both branches, so it reflects the current
            // _backupFolderPath even when no device is selected.
            txtBackupFolder.Text = "Yedek Klasörü: " + _backupFolderPath;
            UpdateAppleDevicesWarning(null);
            UpdateWifiAdbControls();
            return;
        }

        // Placeholders are written before the load starts, so the overview shows "Okunuyor..."
        // until ApplyDeviceOverviewInfo overwrites those fields after the ADB read completes.
        UpdateDeviceOverview(device);
        // Fire-and-forget: the task is discarded, and exceptions cannot surface from it because
        // LoadDeviceOverviewDetailsAsync catches everything itself.
        _ = LoadDeviceOverviewDetailsAsync(device);

        txtDeviceName.Text = GetDeviceTitle(device);
        txtConnectedDeviceMini.Text = GetDeviceTitle(device);
        txtStatusConnectedDevice.Text = GetDeviceTitle(device);
        // Any of the two access flags counts as connected; a device with neither flag is shown
        // only as detected.
        txtDevicePresenceStatus.Text = device.HasAdbAccess || device.HasMediaAccess ? "Cihaz bagli" : "Cihaz algilandi";
        devicePresenceBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 48, 38));
        devicePresenceBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
        devicePresenceDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
        StartDevicePresencePulse();
        txtManufacturer.Text = string.IsNullOrWhiteSpace(device.Manufacturer) ? "-" : device.Manufacturer;
        txtModel.Text = string.IsNullOrWhiteSpace(device.Model) ? "-" : device.Model;
        // Falls back in order: SerialNumber, then the ADB serial, then DeviceId; the first value
        // FirstVisibleValue accepts is shown.
        txtSerialNumberPanel.Text = DeviceReportFormatter.FirstVisibleValue(device.SerialNumber, GetDeviceAdbSerial(device), device.DeviceId);
        txtPlatform.Text = device.Platform.ToString();
        txtConnectionType.Text = GetConnectionSummary(device);
        txtDeviceVersion.Text = GetDeviceVersion(device);
        // Baseband, both IMEI fields and battery are reset to "-" on every selection, so values
        // left over from a previously selected device are never shown for the new one.
        txtBaseband.Text = "-";
        txtImei1.Text = "-";
        txtImei2.Text = "-";
        txtBatteryStatusPanel.Text = "-";
        txtMediaAccess.Text = device.HasMediaAccess ? "Aktif" : "Pasif";
        txtAdbAccess.Text = device.HasAdbAccess ? "Aktif" : "Pasif";
        txtBackupFolder.Text = "Yedek Klasörü: " + _backupFolderPath;
        EnsureAppleDevicesReady(device, false);
        UpdateWifiAdbControls();

        // Logging runs only after all labels are filled, so a silent refresh (writeLog false)
        // updates the panels identically but leaves no log or activity entry.
        if (writeLog)
        {
            Log("Seçilen cihaz: " + device.SelectionLabel);
            ActivityLogService.Track("Device", "Selected", "Success", device: device);
        }
    }

    /// <summary>
    /// Returns the overview card to its empty state, including hiding any photo and showing the
    /// placeholder icon again.
    /// </summary>
    private void ResetDeviceOverview()
    {
        txtDeviceOverviewTitle.Text = "Cihaz bekleniyor";
        txtDeviceOverviewSubtitle.Text = "Cihaz bağlandığında model, sürüm, bağlantı ve teknik özet burada görünür.";
        txtOverviewModel.Text = "-";
        txtOverviewAndroid.Text = "-";
        txtOverviewCpu.Text = "-";
        txtOverviewRam.Text = "-";
        txtOverviewBattery.Text = "-";
        txtOverviewStorage.Text = "-";
        txtOverviewDisplay.Text = "-";
        txtOverviewFps.Text = "-";
        txtOverviewBatteryTemp.Text = "-";
        txtOverviewConnection.Text = "-";
        txtOverviewStatus.Text = "Cihaz yok";
        overviewStatusBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 41, 55));
        overviewStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));
        overviewStatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(127, 142, 164));
        imgDeviceOverviewPhoto.Source = null;
        imgDeviceOverviewPhoto.Visibility = System.Windows.Visibility.Collapsed;
        txtDeviceOverviewIcon.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Fills the overview card with what DeviceInfo already holds. The technical fields get
    /// "Okunuyor..." only when ADB access exists, because only then will
    /// LoadDeviceOverviewDetailsAsync read and replace them; without ADB they stay "-".
    /// </summary>
    private void UpdateDeviceOverview(DeviceInfo device)
    {
        var title = GetDeviceTitle(device);
        txtDeviceOverviewTitle.Text = title;
        txtDeviceOverviewSubtitle.Text = device.HasAdbAccess
            ? "ADB erişimi aktif. Teknik bilgiler cihazdan okunuyor."
            : "Cihaz algılandı. Daha fazla bilgi için ADB izni gerekir.";
        txtOverviewModel.Text = DeviceReportFormatter.FirstVisibleValue(device.Model, title);
        txtOverviewAndroid.Text = GetDeviceVersion(device);
        txtOverviewCpu.Text = device.HasAdbAccess ? "Okunuyor..." : "-";
        txtOverviewRam.Text = device.HasAdbAccess ? "Okunuyor..." : "-";
        txtOverviewBattery.Text = device.HasAdbAccess ? "Okunuyor..." : "-";
        txtOverviewStorage.Text = device.HasAdbAccess ? "Okunuyor..." : "-";
        txtOverviewDisplay.Text = device.HasAdbAccess ? "Okunuyor..." : "-";
        txtOverviewFps.Text = device.HasAdbAccess ? "Okunuyor..." : "-";
        txtOverviewBatteryTemp.Text = device.HasAdbAccess ? "Okunuyor..." : "-";
        txtOverviewConnection.Text = GetConnectionSummary(device);
        txtOverviewStatus.Text = device.HasAdbAccess || device.HasMediaAccess ? "Cihaz bağlı" : "Cihaz algılandı";
        overviewStatusBadge.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 48, 38));
        overviewStatusBadge.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
        overviewStatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
    }

    /// <summary>
    /// Runs the photo lookup and, with ADB access, the ADB detail read for one device. It applies
    /// each result only if its own token is not cancelled and the same DeviceInfo instance is still
    /// selected, so a slow read for an old device cannot overwrite a newer selection.
    /// </summary>
    private async Task LoadDeviceOverviewDetailsAsync(DeviceInfo device)
    {
        // Cancels the previous load before replacing the field, so at most one overview load is
        // active; the local cancellation keeps this call's token even after a later call swaps the
        // field.
        _deviceOverviewCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _deviceOverviewCancellation = cancellation;
        var token = cancellation.Token;

        // Prefers AdbDeviceId and uses DeviceId only when it is blank; if both are blank the ADB
        // read below is skipped.
        var adbDeviceId = !string.IsNullOrWhiteSpace(device.AdbDeviceId) ? device.AdbDeviceId : device.DeviceId;

        try
        {
            // The image lookup is started before the ADB read is awaited, so both run at the same
            // time; it is awaited later, after the ADB results are applied.
            var imageTask = _deviceImageLookupService.FindImageAsync(device.Manufacturer, device.Model, token);
            DeviceReadInfo? adbInfo = null;

            if (device.HasAdbAccess && !string.IsNullOrWhiteSpace(adbDeviceId))
            {
                // The blocking ADB read runs on the thread pool to keep the UI responsive; the
                // token only prevents the work from starting if cancellation already happened, so
                // the result is checked again below.
                adbInfo = await Task.Run(() => new AdbReadInfoService().Read(adbDeviceId), token);

                // Both checks are needed: the token covers an explicit cancel, while the reference
                // comparison also catches a selection change made without going through this
                // method's cancellation.
                if (token.IsCancellationRequested || !ReferenceEquals(_currentDevice, device))
                {
                    return;
                }

                ApplyDeviceOverviewInfo(device, adbInfo);
            }

            // When there is no ADB access this is the first await, so the photo is the only result
            // of the load.
            var imagePath = await imageTask;

            // Repeated after the image await because the selection may have changed while waiting
            // for the lookup.
            if (token.IsCancellationRequested || !ReferenceEquals(_currentDevice, device))
            {
                return;
            }

            SetDeviceOverviewImage(imagePath);
        }
        catch (OperationCanceledException)
        {
            // Eski cihaz paneli çalışmasını yeni seçim başlayınca iptal ediyoruz.
        }
        catch
        {
            // Görsel çözme başarısızsa panel ADB/USB metinleriyle çalışmaya devam eder.
        }
    }

    /// <summary>
    /// Overwrites the overview card with values read over ADB, falling back to the DeviceInfo-based
    /// text when a read value is not visible. Example for the title: with DeviceName blank, Brand
    /// "X" and Model "Y", the title becomes "X Y"; if all three are blank, GetDeviceTitle is used.
    /// </summary>
    private void ApplyDeviceOverviewInfo(DeviceInfo device, DeviceReadInfo info)
    {
        txtDeviceOverviewTitle.Text = DeviceReportFormatter.FirstVisibleValue(
            info.DeviceName,
            (info.Brand + " " + info.Model).Trim(),
            GetDeviceTitle(device));
        txtDeviceOverviewSubtitle.Text = "Model ve teknik özet cihazdan okundu.";
        txtOverviewModel.Text = DeviceReportFormatter.FirstVisibleValue(info.Model, device.Model);
        // An AndroidVersion of "-" is treated like a blank value and passed as empty text, so the
        // version from DeviceInfo is shown instead; "14" would display as "Android 14".
        txtOverviewAndroid.Text = DeviceReportFormatter.FirstVisibleValue(string.IsNullOrWhiteSpace(info.AndroidVersion) || info.AndroidVersion == "-" ? string.Empty : "Android " + info.AndroidVersion, GetDeviceVersion(device));
        txtOverviewCpu.Text = DeviceReportFormatter.BuildCpuOverview(info);
        txtOverviewRam.Text = DeviceReportFormatter.BuildRamOverview(info);
        txtOverviewBattery.Text = DeviceReportFormatter.FormatBatteryIdentityValue(info);
        txtOverviewStorage.Text = DeviceReportFormatter.BuildStorageOverview(info);
        txtOverviewDisplay.Text = DeviceReportFormatter.BuildDisplayOverview(info);
        txtOverviewFps.Text = DeviceReportFormatter.FirstVisibleValue(info.ScreenRefreshRate);
        txtOverviewBatteryTemp.Text = DeviceReportFormatter.BuildBatteryThermalOverview(info);
        txtOverviewConnection.Text = GetConnectionSummary(device);
    }

    /// <summary>
    /// Shows the photo at imagePath in the overview card, or restores the placeholder icon when
    /// there is no usable file or it cannot be decoded.
    /// </summary>
    private void SetDeviceOverviewImage(string? imagePath)
    {
        // If the path is missing, the photo is hidden and the icon is shown again.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            imgDeviceOverviewPhoto.Source = null;
            imgDeviceOverviewPhoto.Visibility = System.Windows.Visibility.Collapsed;
            txtDeviceOverviewIcon.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit instead of holding the file open for
            // later decoding.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap immutable, which WPF requires for an object shared across
            // threads, and lets the render system skip change tracking.
            bitmap.Freeze();

            imgDeviceOverviewPhoto.Source = bitmap;
            imgDeviceOverviewPhoto.Visibility = System.Windows.Visibility.Visible;
            txtDeviceOverviewIcon.Visibility = System.Windows.Visibility.Collapsed;
        }
        catch
        {
            imgDeviceOverviewPhoto.Source = null;
            imgDeviceOverviewPhoto.Visibility = System.Windows.Visibility.Collapsed;
            txtDeviceOverviewIcon.Visibility = System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// Guard used by the button handlers. It checks license, selection, media access and ADB access
    /// in that order, and stops at the first failure with null. It returns the current selection as
    /// a local reference, so the handler keeps working with that device even if the selection
    /// changes during an await.
    /// </summary>
    private DeviceInfo? RequireSelectedDevice(string operationName, bool requireMedia = false, bool requireAdb = false)
    {
        // The license check comes first, so an unlicensed user is stopped before any
        // device-related message is logged.
        if (!RequireLicensedAccess(operationName))
        {
            return null;
        }

        if (_currentDevice is null)
        {
            Log(operationName + " iptal edildi. Önce cihaz seçin.");
            return null;
        }

        if (requireMedia && !_currentDevice.HasMediaAccess)
        {
            Log(operationName + " için medya erişimi olan bir cihaz seçilmeli.");
            return null;
        }

        if (requireAdb && !_currentDevice.HasAdbAccess)
        {
            Log(operationName + " için ADB erişimi olan bir cihaz seçilmeli.");
            return null;
        }

        return _currentDevice;
    }

    /// <summary>
    /// Stops any opacity animation on the dot by passing a null animation, and restores full
    /// opacity with no badge effect.
    /// </summary>
    private void StartDevicePresencePulse()
    {
        devicePresenceDot.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        devicePresenceDot.Opacity = 1.0;
        devicePresenceBadge.Effect = null;
    }

    /// <summary>
    /// Same three steps as StartDevicePresencePulse, so clearing the selection leaves the dot fully
    /// opaque with no animation or effect.
    /// </summary>
    private void StopDevicePresencePulse()
    {
        devicePresenceDot.BeginAnimation(System.Windows.UIElement.OpacityProperty, null);
        devicePresenceDot.Opacity = 1.0;
        devicePresenceBadge.Effect = null;
    }

    /// <summary>
    /// Picks connection text by access flags, most capable first. Both flags give "Medya + ADB".
    /// ADB only gives "ADB (Wi-Fi)" when LooksLikeWifiAdbSerial accepts the serial, otherwise
    /// "ADB". Media only gives "Medya". With neither flag, the ConnectionType enum name is shown as
    /// is.
    /// </summary>
    private string GetConnectionSummary(DeviceInfo device)
    {
        if (device.HasMediaAccess && device.HasAdbAccess)
        {
            return "Medya + ADB";
        }

        if (device.HasAdbAccess)
        {
            return LooksLikeWifiAdbSerial(GetDeviceAdbSerial(device))
                ? "ADB (Wi-Fi)"
                : "ADB";
        }

        if (device.HasMediaAccess)
        {
            return "Medya";
        }

        return device.ConnectionType.ToString();
    }

    /// <summary>
    /// Only Android and iOS platforms with a non-blank version get a prefixed string, e.g. Android
    /// with AndroidVersion "13" gives "Android 13"; every other case, including an iOS device
    /// carrying only an AndroidVersion, gives "-".
    /// </summary>
    private string GetDeviceVersion(DeviceInfo device)
    {
        if (device.Platform == DevicePlatform.Android && !string.IsNullOrWhiteSpace(device.AndroidVersion))
        {
            return "Android " + device.AndroidVersion;
        }

        if (device.Platform == DevicePlatform.Ios && !string.IsNullOrWhiteSpace(device.IosVersion))
        {
            return "iOS " + device.IosVersion;
        }

        return "-";
    }

    /// <summary>
    /// Title priority: DeviceName, then manufacturer and model joined, then a fixed unknown-device
    /// label. Trim removes the joining space when one part is blank, e.g. Manufacturer null and
    /// Model "A1" yields "A1".
    /// </summary>
    private string GetDeviceTitle(DeviceInfo device)
    {
        if (!string.IsNullOrWhiteSpace(device.DeviceName))
        {
            return device.DeviceName;
        }

        if (!string.IsNullOrWhiteSpace(device.Manufacturer) || !string.IsNullOrWhiteSpace(device.Model))
        {
            return (device.Manufacturer + " " + device.Model).Trim();
        }

        return "Bilinmeyen cihaz";
    }

    /// <summary>
    /// Keeps the end of long text, which is usually the more specific part of a status or path.
    /// Example: a 20-character text with maxLength 10 becomes "..." plus its last 7 characters, 10
    /// characters in total. Blank text gives "-".
    /// </summary>
    private string ShortenStatusText(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "-";
        }

        if (text.Length <= maxLength)
        {
            return text;
        }

        return "..." + text[^(maxLength - 3)..];
    }

    /// <summary>
    /// Copies a storage identity probe result into the storage chip panel. Paired fields fall back
    /// to a second source, e.g. ProductName when Model is not visible, and FirmwareVersion when
    /// Revision is not visible.
    /// </summary>
    private void ApplyStorageIdentityToUi(StorageIdentityResult result)
    {
        txtStorageChipType.Text = result.StorageType.ToString();
        txtStorageChipVendor.Text = DeviceReportFormatter.FirstVisibleValue(result.Vendor);
        txtStorageChipModel.Text = DeviceReportFormatter.FirstVisibleValue(result.Model, result.ProductName);
        txtStorageChipSerial.Text = DeviceReportFormatter.FirstVisibleValue(result.Serial);
        txtStorageChipRevision.Text = DeviceReportFormatter.FirstVisibleValue(result.Revision, result.FirmwareVersion);
        txtStorageChipHealth.Text = DeviceReportFormatter.FirstVisibleValue(result.HealthStatus);
        txtStorageChipWriteState.Text = DeviceReportFormatter.BuildStorageWriteState(result);
        txtStorageChipRisk.Text = result.RiskLevel.ToString();
        txtStorageChipRiskMessage.Text = DeviceReportFormatter.FirstVisibleValue(result.RiskMessage, result.ErrorMessage);
        txtStorageChipSource.Text = DeviceReportFormatter.FirstVisibleValue(result.Source, result.ReadStatus.ToString());

        // The raw evidence box stacks read status, error, each probe log entry on its own line,
        // and after a blank line the raw evidence text, so the whole probe trace is visible in one
        // place.
        txtStorageChipRawEvidence.Text =
            "ReadStatus: " + result.ReadStatus + Environment.NewLine +
            "Error: " + DeviceReportFormatter.FirstVisibleValue(result.ErrorMessage) + Environment.NewLine +
            "ProbeLog:" + Environment.NewLine +
            string.Join(Environment.NewLine, result.ProbeLog) + Environment.NewLine +
            Environment.NewLine +
            result.RawEvidence;

        // Unknown risk gets black text and every other level white text; the risk message below
        // gets its own colour for each level.
        txtStorageChipRisk.Foreground = result.RiskLevel switch
        {
            StorageIdentityRiskLevel.High => System.Windows.Media.Brushes.White,
            StorageIdentityRiskLevel.Unknown => System.Windows.Media.Brushes.Black,
            StorageIdentityRiskLevel.Low => System.Windows.Media.Brushes.White,
            _ => System.Windows.Media.Brushes.White
        };

        txtStorageChipRiskMessage.Foreground = result.RiskLevel switch
        {
            StorageIdentityRiskLevel.High => System.Windows.Media.Brushes.OrangeRed,
            StorageIdentityRiskLevel.Unknown => System.Windows.Media.Brushes.Gold,
            StorageIdentityRiskLevel.Low => System.Windows.Media.Brushes.LimeGreen,
            _ => System.Windows.Media.Brushes.LightGray
        };
    }

    /// <summary>
    /// Heuristic filter: a device needs both manufacturer and model, and a model containing any
    /// listed storage-related substring is rejected. Example: Model "Flash USB 3.0" lowercases to
    /// contain "usb" and returns false.
    /// </summary>
    private bool IsRealPhone(DeviceInfo device)
    {
        if (string.IsNullOrWhiteSpace(device.Manufacturer))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(device.Model))
        {
            return false;
        }

        var model = device.Model.ToLower();

        if (model.Contains("usb") || model.Contains("storage") || model.Contains("disk") || model.Contains("sandisk") || model.Contains("kingston"))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// async void handler, so the whole body is wrapped in try/catch; an exception escaping an
    /// async void method would otherwise be raised on the UI thread's synchronisation context.
    /// </summary>
    private async void BtnDeviceHardwareTest_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var selectedDevice = RequireSelectedDevice("Cihaz donanim testi", requireAdb: true);

            if (selectedDevice is null)
            {
                return;
            }

            ClearLog();
            AppendRawLog("[*] Cihaz donanim testi baslatiliyor...\n");

            // The stop button is disabled after the running state is set, so this line overrides
            // whatever the running state gives that button while the test runs.
            SetOperationRunningState(true);
            btnStopBackup.IsEnabled = false;
            Log("Cihaz donanim testi baslatiliyor...");
            txtProgressStatus.Text = "Cihaz donanim testi calisiyor, loglar takip ediliyor...";

            // The hardware test runs on the thread pool; its result text is logged whether or not
            // it succeeded.
            var result = await Task.Run(() => _androidContactService.StartHardwareTest(selectedDevice));

            txtProgressStatus.Text = result.Success
                ? "Cihaz donanim testi tamamlandi."
                : "Cihaz donanim testi tamamlanamadi.";
            Log(result.Message);
        }
        catch (Exception ex)
        {
            Log("Cihaz donanim testi hatasi: " + ex.Message);
        }
        finally
        {
            // Runs even when RequireSelectedDevice returned null and the method exited early, so
            // the running state is always cleared.
            SetOperationRunningState(false);
        }
    }

    /// <summary>
    /// Copies the bundled diagnostic APK to a location the user chooses on this PC; it needs no
    /// device and does not go through RequireSelectedDevice.
    /// </summary>
    private void BtnExportDiagnosticApk_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var apkPath = ResolveDiagnosticApkPath();

        if (!File.Exists(apkPath))
        {
            System.Windows.MessageBox.Show(
                "Diagnostic APK dosyasi uygulama paketinde bulunamadi.",
                "APK bulunamadi",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            Log("Diagnostic APK bulunamadi: " + apkPath);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Diagnostic APK'yi PC'ye aktar",
            FileName = DiagnosticApkFileName,
            Filter = "Android APK (*.apk)|*.apk|Tum dosyalar (*.*)|*.*"
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both cancel (false)
        // and no result (null) as a cancel.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // overwrite is true, so an existing file at the chosen path is replaced; copy errors
            // are logged and shown in a message box instead of being thrown.
            File.Copy(apkPath, dialog.FileName, overwrite: true);
            Log("Diagnostic APK PC'ye aktarildi: " + dialog.FileName);
            System.Windows.MessageBox.Show(
                "Diagnostic APK secilen konuma aktarildi.",
                "Aktarim tamam",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log("Diagnostic APK aktarim hatasi: " + ex.Message);
            System.Windows.MessageBox.Show(
                "APK aktarilamadi: " + ex.Message,
                "Aktarim hatasi",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Tries to install the bundled APK over ADB. If that does not report success, it pushes the
    /// file to the device's Download folder for manual install. Each outcome is logged, tracked
    /// with the elapsed time, and shown to the user.
    /// </summary>
    private async void BtnInstallDiagnosticApk_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var selectedDevice = RequireSelectedDevice("Diagnostic APK kurma", requireAdb: true);
        if (selectedDevice is null)
        {
            return;
        }

        var apkPath = ResolveDiagnosticApkPath();
        if (!File.Exists(apkPath))
        {
            System.Windows.MessageBox.Show(
                "Diagnostic APK dosyasi uygulama paketinde bulunamadi.",
                "APK bulunamadi",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            Log("Diagnostic APK bulunamadi: " + apkPath);
            return;
        }

        var adbPath = DiagnosticAdbService.ResolveBundledAdbPath();
        // A resolved path is accepted if the file exists or if it is the bare command name "adb",
        // in which case no file check is possible and the name is passed on as is.
        if (!File.Exists(adbPath) && !string.Equals(adbPath, "adb", StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show(
                "ADB araci bulunamadi. APK kurulumu veya kopyalama icin ADB gereklidir.",
                "ADB bulunamadi",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            Log("Diagnostic APK kurulumu/kopyalama icin ADB bulunamadi: " + adbPath);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            "Diagnostic APK bagli Android cihaza kurulmaya calisilacak.\n\n" +
            "Cihaz izin sistemi kuruluma izin vermezse APK Download klasorune kopyalanacak ve manuel kurulum yapilabilecek. Devam edilsin mi?",
            "Diagnostic APK kur",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        // The stopwatch starts before the Started record, so every later Track call reports the
        // duration of the whole install-or-copy attempt.
        var activityStartedAt = Stopwatch.StartNew();
        ActivityLogService.Track(
            "DiagnosticApk",
            "InstallOrCopy",
            "Started",
            "Diagnostic APK kurulumu deneniyor.",
            selectedDevice);

        try
        {
            var adbSerial = GetDeviceAdbSerial(selectedDevice);
            Log("Diagnostic APK kurulumu deneniyor...");

            var installResult = await DiagnosticAdbService.RunAdbInstallApkAsync(adbPath, adbSerial, apkPath);
            var installOutput = installResult.Output.Trim();

            // Exit code 0 alone is not trusted; the output must also contain "Success" in any
            // letter case before the install counts as done.
            if (installResult.ExitCode == 0 && installOutput.IndexOf("Success", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Log("Diagnostic APK telefona kuruldu.");
                ActivityLogService.Track(
                    "DiagnosticApk",
                    "Install",
                    "Success",
                    "APK telefona kuruldu.",
                    selectedDevice,
                    activityStartedAt.Elapsed);
                System.Windows.MessageBox.Show(
                    "Diagnostic APK telefona kuruldu.",
                    "Kurulum tamam",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // A failed install is not final: the summarised install output is logged and the copy
            // fallback runs next.
            Log("Diagnostic APK kurulumu basarisiz, Download klasorune kopyalama deneniyor: " + LastVisibleLine(installOutput));

            var pushResult = await DiagnosticAdbService.RunAdbPushApkAsync(
                adbPath,
                adbSerial,
                apkPath,
                "/sdcard/Download/SelriZaDiagnostic.apk");
            var pushOutput = pushResult.Output.Trim();

            // For the copy, exit code 0 is the only success test; no output text is checked.
            if (pushResult.ExitCode == 0)
            {
                Log("Diagnostic APK telefona kopyalandi: /sdcard/Download/SelriZaDiagnostic.apk");
                ActivityLogService.Track(
                    "DiagnosticApk",
                    "CopyToDownloads",
                    "Success",
                    "Otomatik kurulum basarisiz, APK Download klasorune kopyalandi.",
                    selectedDevice,
                    activityStartedAt.Elapsed);
                System.Windows.MessageBox.Show(
                    "APK otomatik kurulamadı, ama telefona kopyalandı.\n\n" +
                    "Telefonda Dosyalar / İndirilenler klasöründen SelriZaDiagnostic.apk dosyasını açıp manuel kurabilirsiniz.",
                    "Manuel kurulum gerekli",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Reached only when both install and copy failed; the message and activity record
            // carry the last visible line of each output so both failures can be told apart.
            Log("Diagnostic APK kopyalama basarisiz: " + LastVisibleLine(pushOutput));
            ActivityLogService.Track(
                "DiagnosticApk",
                "InstallOrCopy",
                "Failed",
                "Kurulum: " + LastVisibleLine(installOutput) + " | Kopyalama: " + LastVisibleLine(pushOutput),
                selectedDevice,
                activityStartedAt.Elapsed);
            System.Windows.MessageBox.Show(
                "APK kurulamadı ve telefona kopyalanamadı.\n\n" +
                "Kurulum: " + LastVisibleLine(installOutput) + "\n" +
                "Kopyalama: " + LastVisibleLine(pushOutput),
                "Diagnostic APK hatası",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Log("Diagnostic APK islem hatasi: " + ex.Message);
            ActivityLogService.Track(
                "DiagnosticApk",
                "InstallOrCopy",
                "Failed",
                ex.Message,
                selectedDevice,
                activityStartedAt.Elapsed);
            System.Windows.MessageBox.Show(
                "APK islemi sirasinda hata olustu: " + ex.Message,
                "Diagnostic APK hatasi",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens a separate thermal monitor window bound to this device's ADB serial and the resolved
    /// ADB path; the same license, ADB-access and ADB-tool checks as the install handler run first.
    /// </summary>
    private void BtnOpenPcThermalMonitor_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var selectedDevice = RequireSelectedDevice("PC diagnostik sicaklik olcumu", requireAdb: true);
        if (selectedDevice is null)
        {
            return;
        }

        var adbPath = DiagnosticAdbService.ResolveBundledAdbPath();
        if (!File.Exists(adbPath) && !string.Equals(adbPath, "adb", StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show(
                "ADB araci bulunamadi. PC sicaklik olcumu icin ADB gereklidir.",
                "ADB bulunamadi",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            Log("PC diagnostik sicaklik olcumu icin ADB bulunamadi: " + adbPath);
            return;
        }

        var adbSerial = GetDeviceAdbSerial(selectedDevice);
        // Setting Owner keeps the monitor above the main window and closes it with the main
        // window.
        var monitor = new DiagnosticThermalMonitorWindow(adbPath, adbSerial)
        {
            Owner = this
        };

        ActivityLogService.Track(
            "DiagnosticThermal",
            "Open",
            "Started",
            "PC diagnostik sicaklik olcumu acildi.",
            selectedDevice);
        Log("PC diagnostik sicaklik olcumu acildi: " + adbSerial);
        // Show is non-modal, so the main window stays usable while the monitor runs; this method
        // returns immediately.
        monitor.Show();
    }
}
