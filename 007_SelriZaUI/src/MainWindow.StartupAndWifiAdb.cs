/*
 * Runs the main window's startup license flow, its Wi-Fi ADB panel and the inline virus scan
 * results list. The constructor applies an initial license state, and later
 * InitializeAfterFirstPaintAsync loads the saved customer session, checks whether the API is
 * reachable, and decides whether to unlock the window. Once unlocked, it starts the unlocked
 * services and a silent update check. The Wi-Fi ADB handlers share the operation-running flag and
 * the current device. SetWifiAdbOperationState disables the controls during each adb call and
 * afterwards derives the connect and disconnect buttons from the selected device's serial. Virus
 * results are sorted by risk-class helpers, and selected packages are uninstalled on a worker
 * thread.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using SelriZa.Android.Services;
using SelriZa.Backup.Services;
using SelriZa.Core.Models;
using SelriZa.Device.Services;
using SelriZa.Apple.Services;
using SelriZa.Security.Services;
using SelriZa.UI.Views.License;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using SelriZa.UI.Services;
using SelriZa.UI.Updates;
using SelriZa.UI.ViewModels;
using WinFormsFolderDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WpfTextDataFormat = System.Windows.TextDataFormat;

namespace SelriZa.UI
{
    public partial class MainWindow : Window
    {
        private readonly SelriZa.Device.Services.DeviceDetectionService _deviceDetectionService = new SelriZa.Device.Services.DeviceDetectionService();
        private readonly SelriZa.Android.Services.AndroidMediaService _androidMediaService = new SelriZa.Android.Services.AndroidMediaService();
        private readonly AndroidWhatsAppService _androidWhatsAppService = new AndroidWhatsAppService();
        private readonly AndroidHelperSessionService _helperSessionService = new AndroidHelperSessionService();
        private readonly VirusScanService _virusScanService = new VirusScanService();
        private readonly BackupPathService _backupPathService = new BackupPathService();
        private readonly BackupService _backupService = new BackupService();
        private readonly AppleMediaService _appleMediaService = new AppleMediaService();
        private readonly LicenseService _licenseService = new LicenseService();
        private readonly ApiAuthService _apiAuthService = new ApiAuthService();
        private readonly AdbManagerService _adbManager = new AdbManagerService();
        private readonly StorageIdentityService _storageIdentityReader = new StorageIdentityService();
        private readonly DeviceImageLookupService _deviceImageLookupService = new DeviceImageLookupService();
        private readonly Services.DeviceReportService _deviceReportService = new Services.DeviceReportService();
        /// <summary>
        /// Devices from the most recent list refresh; TrySelectDeviceByAdbId searches this list by
        /// AdbDeviceId after a Wi-Fi connection succeeds.
        /// </summary>
        private readonly List<DeviceInfo> _connectedDevices = new();
        /// <summary>
        /// Rows of the inline virus result grid. The delete handler reads IsSelected from these
        /// rows and removes only the packages whose uninstall action reported success.
        /// </summary>
        private readonly List<ScanResultItem> _virusResultItems = new();

        private string _backupFolderPath = string.Empty;
        /// <summary>
        /// Uses an OrdinalIgnoreCase comparer, so keys that differ only by letter case count as the
        /// same entry.
        /// </summary>
        private readonly HashSet<string> _notificationCleanupCompletedConnections = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _logBufferLock = new();
        private readonly Queue<string> _pendingLogLines = new();
        private string _lastDeviceSnapshotSignature = string.Empty;
        private string _lastDeviceMonitorError = string.Empty;
        private readonly UpdateCheckService _updateCheckService = new();
        private readonly UpdateDownloadService _updateDownloadService = new();

        /// <summary>
        /// Opens the window locked, with a waiting message, until InitializeAfterFirstPaintAsync
        /// reaches its license decision.
        /// </summary>
        public MainWindow()
            : this(false, "Başlatılıyor. Lisans durumu kontrol ediliyor...")
        {
        }

        public MainWindow(bool hasLicensedAccess, string licenseLockMessage = null)
        {
            _hasLicensedAccess = hasLicensedAccess;
            InitializeComponent();
            SelriZa.UI.Services.DisplayLayoutHelper.ApplyAdaptiveWindowSize(this, 1280, 760, 760, 520);
            ApplyAdaptiveDashboardDensity();
            txtAppVersion.Text = "v" + GetApplicationVersion();
            LoadUiSettings();
            licenseActivationView.ActivationSucceeded += LicenseActivationView_ActivationSucceeded;

            // These services are built here rather than in field initializers because they take
            // the instance method Log as a callback, and C# field initializers cannot refer to
            // instance members.
            _androidContactService = new AndroidContactService(Log);
            _restoreService = new RestoreService(Log);

            InitializeDefaultState();
            // Applies the flag passed by the caller; with the parameterless constructor the window
            // stays locked until the post-paint check applies the real result.
            ApplyLicenseState(_hasLicensedAccess, licenseLockMessage);
            Log("UI başlatıldı. Lisans kontrolü ilk çizimden sonra çalışacak.");
            ActivityLogService.Track("App", "Started", "Started", "Ana pencere acildi.");
        }

        /// <summary>
        /// Shrinks the log panel on short screens. A work area of 800 px gets 290/212; one of 700
        /// px gets 250/172; above 840 px, neither branch runs and the XAML sizes stay.
        /// </summary>
        private void ApplyAdaptiveDashboardDensity()
        {
            var workAreaHeight = SystemParameters.WorkArea.Height;

            if (workAreaHeight <= 760)
            {
                logPanel.MaxHeight = 250;
                txtLog.Height = 172;
                txtLog.MaxHeight = 172;
                // This return is needed: a height of 700 also satisfies the 840 test, so without
                // it the larger sizes would overwrite the compact ones.
                return;
            }

            if (workAreaHeight <= 840)
            {
                logPanel.MaxHeight = 290;
                txtLog.Height = 212;
                txtLog.MaxHeight = 212;
            }
        }

        private async void BtnVirusResultDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = _virusResultItems.Where(x => x.IsSelected).ToList();
            if (!selectedItems.Any())
            {
                WpfMessageBox.Show("Secili uygulama yok.", "Uyari", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                return;
            }

            // The device that the shown results belong to; the uninstall must target that device,
            // not whichever device is selected now.
            if (_virusResultDevice == null)
            {
                WpfMessageBox.Show("Cihaz bilgisi bulunamadi. Listeyi yenileyip tekrar deneyin.", "Uyari", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                return;
            }

            if (WpfMessageBox.Show(
                $"{selectedItems.Count} uygulama icin kaldirma islemi baslatilacak. Emin misiniz?",
                "Onay",
                WpfMessageBoxButton.YesNo,
                WpfMessageBoxImage.Question) != WpfMessageBoxResult.Yes)
            {
                return;
            }

            // Locks the grid and buttons so the selection cannot change while the uninstall runs.
            SetVirusResultsBusy(true, "Seçilen uygulamalar kaldırılıyor...");

            var selectedPackages = selectedItems
                .Select(x => x.Package)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            CleanupReport report;

            try
            {
                // Copied into a local so the background lambda uses the device captured at click
                // time, even if the field changes during the await.
                var device = _virusResultDevice;

                // Runs the uninstall on the thread pool so the UI thread stays responsive; control
                // resumes on the UI thread to update the grid.
                report = await System.Threading.Tasks.Task.Run(() =>
                    _virusScanService.UninstallPackages(device, selectedPackages));
            }
            finally
            {
                // Runs even if the uninstall throws, so the controls are never left disabled; when
                // it throws, the report handling below is skipped.
                SetVirusResultsBusy(false);
            }

            foreach (var line in report.ToLogLines())
                Log(line);

            // Only successful actions count, matched to Package without regard to case. For
            // example, with 3 selected and 1 failing, 2 rows leave the grid and the failed row
            // stays selected for a retry.
            var removedPackages = new HashSet<string>(
                report.Actions
                    .Where(x => x.Success)
                    .Select(x => x.Target),
                StringComparer.OrdinalIgnoreCase);

            _virusResultItems.RemoveAll(x => removedPackages.Contains(x.Package));
            BindInlineVirusResults();

            WpfMessageBox.Show(report.ToDisplayText(), "Kaldirma Raporu");

            // Once every row has been removed, the inline results panel is closed and cleared
            // instead of showing an empty grid.
            if (!_virusResultItems.Any())
            {
                HideInlineVirusResults(clearItems: true);
            }
        }

        /// <summary>
        /// A null or blank status leaves the current progress text unchanged, which is how the call
        /// that ends the busy state keeps the last message.
        /// </summary>
        private void SetVirusResultsBusy(bool isBusy, string status = null)
        {
            btnVirusResultSelectAll.IsEnabled = !isBusy;
            btnVirusResultClearSelection.IsEnabled = !isBusy;
            btnVirusResultDeleteSelected.IsEnabled = !isBusy;

            gridVirusAll.IsEnabled = !isBusy;
            gridVirusReview.IsEnabled = !isBusy;
            gridVirusHighRisk.IsEnabled = !isBusy;

            if (!string.IsNullOrWhiteSpace(status))
                txtProgressStatus.Text = status;
        }

        /// <summary>
        /// High-risk items are excluded first, so an item lands in the review list or the high-risk
        /// list but never both. For example, RiskClass Adware with Confidence High is high risk
        /// only, while LowConcern with Low confidence is a review item.
        /// </summary>
        private bool IsVirusReviewCandidate(ScanResultItem item)
        {
            if (item == null)
                return false;

            if (IsVirusHighRiskCandidate(item))
                return false;

            return
                string.Equals(item.RiskClass, "LowConcern", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Confidence, "Medium", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Confidence, "High", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsVirusHighRiskCandidate(ScanResultItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.RiskClass))
                return false;

            return IsVirusHighRiskClass(item.RiskClass);
        }

        /// <summary>
        /// Matches one of six fixed risk class names, ignoring case; any other value, including
        /// blank, is not high risk.
        /// </summary>
        private static bool IsVirusHighRiskClass(string riskClass)
        {
            if (string.IsNullOrWhiteSpace(riskClass))
                return false;

            return
                string.Equals(riskClass, "Adware", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(riskClass, "FakeUtility", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(riskClass, "NotificationAbuse", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(riskClass, "OverlayAbuse", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(riskClass, "AccessibilityAbuse", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(riskClass, "SuspiciousSideload", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether a scan result is offered for removal. A package with a safe prefix is
        /// hidden unless the scan service flags it as an aggressive ad package, so a safe-prefixed
        /// package that is aggressive is still shown.
        /// </summary>
        private bool ShouldShowRemovalCandidate(ScanResult result)
        {
            if (result == null)
                return false;

            if (string.IsNullOrWhiteSpace(result.Package))
                return false;

            bool isAggressive = _virusScanService.IsAggressiveAdPackage(result.Package);

            // Safe beyaz liste reklam agirlikli uygulamalari gizlememeli.
            if (IsSafeApp(result.Package) && !isAggressive)
                return false;

            return true;
        }

        /// <summary>
        /// A case-insensitive substring test. For example, value "Uses Overlay" with expected
        /// "overlay" returns true, and a blank value always returns false.
        /// </summary>
        private static bool ContainsReason(string value, string expected)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            return value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lowercases the package name, then tests it against a fixed list of platform,
        /// device-maker, chipset and popular-app prefixes. The package must not be null;
        /// ShouldShowRemovalCandidate rejects blank names before calling this.
        /// </summary>
        private bool IsSafeApp(string package)
        {
            var p = package.ToLower();

            return
                // ANDROID / GOOGLE / SISTEM
                p.StartsWith("com.android") ||
                p.StartsWith("com.google") ||
                p.StartsWith("com.samsung") ||
                p.StartsWith("com.sec") ||

                // XIAOMI / REDMI / POCO / HYPEROS
                p.StartsWith("com.miui") ||
                p.StartsWith("com.xiaomi") ||
                p.StartsWith("com.mi.global") ||
                p.StartsWith("com.mi.android") ||
                p.StartsWith("com.duokan") ||
                p.StartsWith("cn.wps.xiaomi") ||

                // HUAWEI / HONOR
                p.StartsWith("com.huawei") ||

                // OPPO / REALME / ONEPLUS
                p.StartsWith("com.oppo") ||

                // VIVO / IQOO
                p.StartsWith("com.vivo") ||

                // APOS / INFINIX / TECNO / ITEL / TRANSSION
                p.StartsWith("com.transsion") ||

                // DIGER OEM / CIP ALTYAPI
                p.StartsWith("com.mediatek") ||
                p.StartsWith("com.qualcomm") ||

                // TOP POPULAR UYGULAMALAR
                p.StartsWith("com.microsoft") ||
                p.StartsWith("com.facebook") ||
                p.StartsWith("com.whatsapp") ||
                p.StartsWith("com.instagram") ||
                p.StartsWith("com.spotify") ||
                p.StartsWith("com.netflix") ||
                p.StartsWith("com.linkedin") ||
                p.StartsWith("tr.gov.turkiye.edevlet") ||
                p.StartsWith("tr.gov.turkiye.edevlet.kapisi") ||
                p.StartsWith("com.vodafone.selfservis") ||
                p.StartsWith("com.vodafone.android") ||
                p.StartsWith("com.turktelekom") ||
                p.StartsWith("com.ttech.android.onlineislem") ||
                p.StartsWith("com.turkcell") ||
                p.StartsWith("tr.gov.saglik.enabiz") ||
                p.StartsWith("tr.gov.saglik.mhrs") ||
                p.StartsWith("com.companyname") ||
                p.StartsWith("com.perakendesatis") ||
                p.StartsWith("com.evvara");
        }

        // ================================
        // Wi-Fi ADB yonetimi
        // ================================
        private void BtnOpenWifiAdb_Click(object sender, RoutedEventArgs e)
        {
            // Opening the panel is gated by the license check; the controls are then refreshed
            // from the current device.
            if (!RequireLicensedAccess("Wi-Fi ADB"))
                return;

            wifiAdbOverlay.Visibility = Visibility.Visible;
            UpdateWifiAdbControls();
        }

        private void BtnCloseWifiAdb_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Wi-Fi ADB"))
                return;

            // While an adb call is running the overlay cannot be closed, so its progress and
            // buttons stay visible until the call finishes.
            if (_isWifiAdbOperationRunning)
                return;

            wifiAdbOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Switches a USB-attached device to adb TCP/IP mode so that it can later be reached over
        /// Wi-Fi.
        /// </summary>
        private async void BtnEnableWifiAdbOverUsb_Click(object sender, RoutedEventArgs e)
        {
            var device = RequireSelectedDevice("Wi-Fi ADB hazirlama", requireAdb: false);
            if (device == null)
                return;

            var serial = GetDeviceAdbSerial(device);
            if (string.IsNullOrWhiteSpace(serial))
            {
                Log("USB cihaz icin ADB seri bilgisi bulunamadi.");
                return;
            }

            // A serial of the form ip:port is already a network connection; tcpip mode must be set
            // through a USB-attached serial.
            if (LooksLikeWifiAdbSerial(serial))
            {
                Log("USB'den Wi-Fi ADB Ac icin USB uzerinden bagli bir ADB cihaz secilmeli.");
                return;
            }

            try
            {
                SetWifiAdbOperationState(true);
                txtProgressStatus.Text = "Wi-Fi ADB hazirlaniyor...";
                Log("Wi-Fi ADB baslatiliyor...");
                Log("USB cihaz icin tcpip 5555 ayarlaniyor...");

                // Port 5555 is the same default that NormalizeEndpointForLog adds when the user
                // types an IP without a port.
                var result = await _adbManager.EnableTcpIpAsync(serial, 5555);
                WriteWifiAdbResultLog(result, "USB'den Wi-Fi ADB Aç");

                txtProgressStatus.Text = result.Success
                    ? "USB cihaz tcpip 5555 moduna alindi."
                    : "Wi-Fi ADB hazirlanamadi.";
            }
            catch (Exception ex)
            {
                Log("Wi-Fi ADB baslatma hatasi: " + ex.Message);
                txtProgressStatus.Text = "Wi-Fi ADB hazirlanamadi.";
            }
            finally
            {
                // Restores the controls on success, on failure and on exception alike.
                SetWifiAdbOperationState(false);
            }
        }

        /// <summary>
        /// Optionally pairs first, then connects, then refreshes the device list and selects the
        /// new network device.
        /// </summary>
        private async void BtnConnectWifiAdb_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Wi-Fi ADB bağlantısı"))
                return;

            var ipAddress = txtWifiAdbIpAddress.Text?.Trim() ?? string.Empty;
            var pairPort = txtWifiAdbPairPort.Text?.Trim() ?? string.Empty;
            var pairCode = txtWifiAdbPairCode.Text?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                Log("Wi-Fi ADB baglantisi icin IP adresi girilmedi.");
                return;
            }

            var hasPairPort = !string.IsNullOrWhiteSpace(pairPort);
            var hasPairCode = !string.IsNullOrWhiteSpace(pairCode);

            // The pair port and the pair code must be given together or both left empty. A port
            // without a code, or a code without a port, stops here before any adb call.
            if (hasPairPort != hasPairCode)
            {
                Log("Pair Port veya Kod eksik. Eslestirme icin ikisi de girilmeli.");
                return;
            }

            try
            {
                SetWifiAdbOperationState(true);

                if (hasPairPort && hasPairCode)
                {
                    txtProgressStatus.Text = "Wi-Fi ADB eslestirmesi baslatiliyor...";
                    Log("Wi-Fi ADB eslestirmesi baslatiliyor...");

                    var pairResult = await _adbManager.PairWifiAsync(ipAddress, pairPort, pairCode);
                    WriteWifiAdbResultLog(pairResult, "Wi-Fi ADB Eslestirme");

                    // The return skips the connect step, but the finally block still re-enables
                    // the controls.
                    if (!pairResult.Success)
                    {
                        txtProgressStatus.Text = "Wi-Fi ADB eslestirmesi basarisiz.";
                        return;
                    }

                    Log("Eslestirme basarili");
                }

                txtProgressStatus.Text = "Wi-Fi ADB baglantisi baslatiliyor...";
                Log("Wi-Fi ADB baglantisi baslatiliyor...");
                // The endpoint is normalized only for this log line; ConnectWifiAsync receives the
                // raw text the user typed.
                Log("Baglaniliyor: " + NormalizeEndpointForLog(ipAddress));

                var result = await _adbManager.ConnectWifiAsync(ipAddress);
                WriteWifiAdbResultLog(result, "Wi-Fi ADB Bagla");

                if (result.Success)
                {
                    // Cihazın listede görünmesi için küçük bekleme
                    await System.Threading.Tasks.Task.Delay(800);

                    await RefreshConnectedDevicesAsync(false);
                    // The endpoint returned by the connect call is used as the adb id to find the
                    // device in the refreshed list.
                    TrySelectDeviceByAdbId(result.Endpoint);

                    txtProgressStatus.Text = "Wi-Fi ADB baglantisi basarili.";
                }
                else
                {
                    txtProgressStatus.Text = "Wi-Fi ADB baglantisi basarisiz.";
                }
            }
            catch (Exception ex)
            {
                Log("Wi-Fi ADB baglanti hatasi: " + ex.Message);
                txtProgressStatus.Text = "Wi-Fi ADB baglantisi basarisiz.";
            }
            finally
            {
                SetWifiAdbOperationState(false);
            }
        }

        /// <summary>
        /// Sets the shared running flag and disables every Wi-Fi ADB control while an operation
        /// runs; all controls also stay off without a license. When the operation stops, the
        /// connect and disconnect buttons are recomputed from the current device.
        /// </summary>
        private void SetWifiAdbOperationState(bool isRunning)
        {
            _isWifiAdbOperationRunning = isRunning;

            var enableControls = _hasLicensedAccess && !isRunning;

            btnOpenWifiAdb.IsEnabled = enableControls;
            btnCloseWifiAdb.IsEnabled = enableControls;
            txtWifiAdbIpAddress.IsEnabled = enableControls;
            txtWifiAdbPairPort.IsEnabled = enableControls;
            txtWifiAdbPairCode.IsEnabled = enableControls;
            // The USB enable button also requires a USB-attached adb device, as checked by
            // CanEnableWifiAdbOverUsb.
            btnEnableWifiAdbOverUsb.IsEnabled = enableControls && CanEnableWifiAdbOverUsb(_currentDevice);

            if (isRunning)
            {
                btnConnectWifiAdb.IsEnabled = false;
                btnDisconnectWifiAdb.IsEnabled = false;
            }
            else
            {
                UpdateWifiAdbConnectionButtons();
            }
        }

        private void UpdateWifiAdbControls()
        {
            // Returns early during an operation so a device refresh cannot re-enable buttons in
            // the middle of an adb call.
            if (_isWifiAdbOperationRunning || !_hasLicensedAccess)
                return;

            btnOpenWifiAdb.IsEnabled = true;
            btnCloseWifiAdb.IsEnabled = true;

            btnEnableWifiAdbOverUsb.IsEnabled = CanEnableWifiAdbOverUsb(_currentDevice);

            UpdateWifiAdbConnectionButtons();
        }

        /// <summary>
        /// When licensed, exactly one of the two buttons is enabled. With an adb device selected
        /// whose serial is ip:port, only Disconnect is enabled; with a USB device or no device,
        /// only Connect is enabled.
        /// </summary>
        private void UpdateWifiAdbConnectionButtons()
        {
            if (!_hasLicensedAccess)
            {
                btnDisconnectWifiAdb.IsEnabled = false;
                btnConnectWifiAdb.IsEnabled = false;
                return;
            }

            var serial = GetDeviceAdbSerial(_currentDevice);
            var canDisconnect =
                _currentDevice?.HasAdbAccess == true &&
                LooksLikeWifiAdbSerial(serial);

            btnDisconnectWifiAdb.IsEnabled = canDisconnect;
            btnConnectWifiAdb.IsEnabled = !canDisconnect;
        }

        /// <summary>
        /// True only for a device with adb access and a non-blank serial that is not in ip:port
        /// form.
        /// </summary>
        private bool CanEnableWifiAdbOverUsb(DeviceInfo device)
        {
            if (device == null)
                return false;

            if (!device.HasAdbAccess)
                return false;

            var serial = GetDeviceAdbSerial(device);

            return
                !string.IsNullOrWhiteSpace(serial) &&
                !LooksLikeWifiAdbSerial(serial);
        }

        /// <summary>
        /// Prefers AdbDeviceId and falls back to DeviceId, trimmed; a null device or null ids give
        /// an empty string, never null.
        /// </summary>
        private string GetDeviceAdbSerial(DeviceInfo device)
        {
            if (device == null)
                return string.Empty;

            return string.IsNullOrWhiteSpace(device.AdbDeviceId)
                ? device.DeviceId?.Trim() ?? string.Empty
                : device.AdbDeviceId.Trim();
        }

        /// <summary>
        /// Splits at the last colon and tests whether the part before it parses as an IP address.
        /// An IPv4 literal followed by :5555 gives true; a serial with no colon gives false;
        /// ":5555" has its colon at index 0 and gives false.
        /// </summary>
        private bool LooksLikeWifiAdbSerial(string adbSerial)
        {
            if (string.IsNullOrWhiteSpace(adbSerial))
                return false;

            var value = adbSerial.Trim();
            var colonIndex = value.LastIndexOf(':');
            if (colonIndex <= 0)
                return false;

            var host = value.Substring(0, colonIndex);
            return IPAddress.TryParse(host, out _);
        }

        /// <summary>
        /// A text with no colon gets ":5555" appended; a text that already has a colon is returned
        /// unchanged.
        /// </summary>
        private string NormalizeEndpointForLog(string ipAddress)
        {
            var value = ipAddress.Trim();

            // Port girilmemişse Android Wi-Fi ADB normal connectte 5555 portunu kullanıyoruz.
            return value.Contains(':', StringComparison.Ordinal)
                ? value
                : value + ":5555";
        }

        /// <summary>
        /// Logs the message, prefixed with the operation name only on failure, then the endpoint
        /// and the trimmed adb stdout and stderr when they are non-blank.
        /// </summary>
        private void WriteWifiAdbResultLog(AdbWifiOperationResult result, string operationName)
        {
            if (result.Success)
            {
                Log(result.Message);
            }
            else
            {
                Log(operationName + " basarisiz: " + result.Message);
            }

            if (!string.IsNullOrWhiteSpace(result.Endpoint))
            {
                Log("Hedef: " + result.Endpoint);
            }

            if (!string.IsNullOrWhiteSpace(result.Output))
            {
                Log("ADB stdout: " + result.Output.Trim());
            }

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                Log("ADB stderr: " + result.Error.Trim());
            }
        }

        /// <summary>
        /// Selects the device whose AdbDeviceId matches, ignoring case; if the refresh has not
        /// listed it yet, the selection stays as it is.
        /// </summary>
        private void TrySelectDeviceByAdbId(string adbDeviceId)
        {
            if (string.IsNullOrWhiteSpace(adbDeviceId))
                return;

            var item = _connectedDevices.FirstOrDefault(x =>
                string.Equals(x.AdbDeviceId, adbDeviceId, StringComparison.OrdinalIgnoreCase));

            if (item == null)
                return;

            // The flag is raised only around the SelectedItem assignment, so code reading it
            // during that selection change sees a change made by code, not by the user.
            // SetSelectedDevice is then called directly.
            _isRefreshingDeviceList = true;
            cmbDevices.SelectedItem = item;
            _isRefreshingDeviceList = false;

            SetSelectedDevice(item);
            Log("Wi-Fi ADB cihaz listede gorundu ve secildi.");
        }

        private async void BtnDisconnectWifiAdb_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Wi-Fi ADB bağlantısını kesme"))
                return;

            var adbSerial = GetDeviceAdbSerial(_currentDevice);

            // Only a current device whose serial is in ip:port form can be disconnected; USB
            // serials are rejected here.
            if (string.IsNullOrWhiteSpace(adbSerial) || !LooksLikeWifiAdbSerial(adbSerial))
            {
                Log("Kesilecek aktif Wi-Fi ADB baglantisi bulunamadi.");
                return;
            }

            try
            {
                SetWifiAdbOperationState(true);
                txtProgressStatus.Text = "Wi-Fi ADB baglantisi kesiliyor...";
                Log("Wi-Fi ADB baglantisi kesiliyor...");

                var result = await _adbManager.DisconnectWifiAsync(adbSerial, 10000);
                WriteWifiAdbResultLog(result, "Wi-Fi ADB Disconnect");

                if (result.Success)
                {
                    Log("Wi-Fi ADB baglantisi kesildi");
                    txtProgressStatus.Text = "Wi-Fi ADB baglantisi kesildi.";
                }
                else
                {
                    Log("Baglanti kesilemedi: " + result.Message);
                    txtProgressStatus.Text = "Wi-Fi ADB baglantisi kesilemedi.";
                }

                // The list is refreshed whether the disconnect succeeded or failed, so the device
                // list and the buttons reflect adb's actual state.
                await RefreshConnectedDevicesAsync(false);
                UpdateWifiAdbConnectionButtons();
            }
            catch (Exception ex)
            {
                Log("Baglanti kesilemedi: " + ex.Message);
                txtProgressStatus.Text = "Wi-Fi ADB baglantisi kesilemedi.";
            }
            finally
            {
                SetWifiAdbOperationState(false);
            }
        }

        /// <summary>
        /// A late invalid result is ignored only when the window was already licensed, or
        /// activation succeeded during startup, and a customer session is still active. For
        /// example, with a false result, a licensed window and an active session, nothing changes;
        /// without an active session, the window locks.
        /// </summary>
        public void ApplyExternalLicenseState(bool hasLicensedAccess, string licenseLockMessage)
        {
            if (!hasLicensedAccess && (_hasLicensedAccess || _activationSucceededDuringStartup))
            {
                if (SelriZa.UI.Services.CustomerSessionStore.HasActiveSession)
                {
                    App.WriteStartupLog("Geç gelen invalid startup sonucu yoksayıldı; aktif session var.");
                    return;
                }
            }

            ApplyLicenseState(hasLicensedAccess, licenseLockMessage);
            ShowLicenseStatus();
            StartUnlockedServicesIfNeeded();
        }

        /// <summary>
        /// Loads the saved session before checking the API, so the session state is known before
        /// the license decision is made.
        /// </summary>
        public async Task InitializeAfterFirstPaintAsync()
        {
            App.WriteStartupLog("InitializeAfterFirstPaint başladı.");
            Log("Açılış sonrası lisans kontrolü başlatıldı.");

            try
            {
                App.WriteStartupLog("License check başladı.");
                SelriZa.UI.Services.CustomerSessionStore.LoadFromDisk();
                var apiAvailable = await _apiAuthService.IsApiAvailableAsync();

                App.WriteStartupLog("Login ekranina dusme nedeni: " + (SelriZa.UI.Services.CustomerSessionStore.HasActiveSession ? "session var" : "aktif session yok"));
                if (apiAvailable)
                {
                    await ValidatePersistedSessionAsync();
                }
                else
                {
                    // When the API is unreachable, the failure code and message are recorded and
                    // the session is not validated online, so a saved session is kept as it is.
                    _lastValidationFailureCode = "VALIDATE_API_OFFLINE";
                    _lastValidationFailureMessage = "API dogrulanamadi / yerel oturum kullaniliyor.";
                    Log("VALIDATE_API_OFFLINE: API ulasilamadi. Gecerli local session varsa korunacak.");
                }

                // An active session always unlocks the window. The local license file is consulted
                // only when the API is unreachable, so with the API up, a valid local license
                // alone does not unlock.
                var hasValidLicense =
                    SelriZa.UI.Services.CustomerSessionStore.HasActiveSession ||
                    (!apiAvailable && _licenseService.IsLicenseValid());

                // The lock message is built only for the locked case and depends on whether the
                // API was reachable.
                var reason = hasValidLicense
                    ? null
                    : BuildStartupLicenseLockMessage(apiAvailable);
                App.WriteStartupLog("License check sonucu: " + (hasValidLicense ? "valid" : (apiAvailable ? "invalid" : "invalid/api unavailable")));

                ApplyLicenseState(hasValidLicense, reason);

                ShowLicenseStatus();

                if (hasValidLicense)
                {
                    App.WriteStartupLog("Unlock mode gösterildi.");
                    StartUnlockedServicesIfNeeded();
                }
                else
                {
                    App.WriteStartupLog("Locked mode gösterildi.");
                }
                // Not awaited, so startup does not wait for the update check; it runs whether the
                // window is locked or unlocked.
                CheckForUpdatesSilentlyOnceAsync();
            }
            catch (Exception ex)
            {
                App.WriteStartupLog("InitializeAfterFirstPaint exception: " + ex.Message);
                Log("Açılış sonrası lisans kontrol hatası: " + ex.Message);
                // Any failure during the check leaves the window locked and asks the user to log
                // in.
                ApplyLicenseState(false, "Lisans doğrulama sırasında hata oluştu. Devam etmek için lisans girişi yapın.");
            }
        }

        /// <summary>
        /// Errors while writing the log or the status text are swallowed, so reporting a startup
        /// problem never throws to its caller.
        /// </summary>
        public void ReportStartupIssue(string message)
        {
            try
            {
                Log("Startup hata: " + message);
                txtProgressStatus.Text = "Startup hata loglandı";
            }
            catch
            {
                // ignore
            }
        }
    }
}
