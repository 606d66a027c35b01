/*
 * Hosts feature modules inside the main window and handles the settings overlay, driver
 * installation, colour themes, buffered logging and the background update check. Each module
 * button checks the licence, builds a window and hands it to ShowEmbeddedModule. That method moves
 * the window's content into a panel of the main window and keeps the window as the owner of that
 * content until CloseEmbeddedModule gives it back. Log lines from any thread queue in a shared
 * buffer, and the dispatcher drains them in batches. Theme choices replace brushes in the window's
 * resource dictionary and are saved as JSON so the next start can reload them.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SelriZa.UI;
using SelriZa.Apple;
using SelriZa.Backup.Services;
using SelriZa.Compatibility;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Services;
using SelriZa.Diagnostics;
using SelriZa.PanicArchive;
using SelriZa.UI.Models;
using SelriZa.UI.Services;
using SelriZa.UI.Updates;
using SelriZa.UI.Views;
using SelriZa.UI.Views.Mtk;
using SelriZa.UI.Views.Samsung;
using SelriZa.UI.Views.Xiaomi;
using SelriZa.Security.Services;
using Microsoft.Win32;
using SelriZa.Device;
using SelriZa.Android;

namespace SelriZa.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Looks for the diagnostic package next to the executable, then in its Resources
        /// subfolder, then under a project-style folder below the current working directory. It
        /// returns the first path that exists. If none exists it returns the first candidate, so
        /// callers get a path that may not exist and must check it themselves.
        /// </summary>
        private static string ResolveDiagnosticApkPath()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDirectory, DiagnosticApkFileName),
                Path.Combine(baseDirectory, "Resources", DiagnosticApkFileName),
                Path.Combine(Environment.CurrentDirectory, "SelriZa.UI", "Resources", DiagnosticApkFileName)
            };

            return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
        }


        /// <summary>
        /// Returns the last non-empty line of a multi-line string. For example, "a\r\nb\r\n" yields
        /// "b". If the text holds only line breaks, such as "\n\n", the split is empty and the
        /// input is returned unchanged.
        /// </summary>
        private static string LastVisibleLine(string value)
        {
            return value
                       .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                       .LastOrDefault()
                   ?? value;
        }


        private void BtnImeiQuery_Click(object sender, RoutedEventArgs e)
        {
            // The licence gate runs before the module is built, so a refused user never creates
            // the window.
            if (!RequireLicensedAccess("IMEI Sorgulama"))
            {
                return;
            }

            // Errors from building or embedding the module are logged and shown as a warning
            // instead of leaving the handler.
            try
            {
                ShowEmbeddedModule(new ImeiQueryWindow(), "IMEI Sorgulama");
            }
            catch (Exception ex)
            {
                Log("IMEI sorgu paneli açılamadı: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "IMEI Sorgulama",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Queues a log line from any thread and schedules at most one dispatcher flush at a time.
        /// Blank or whitespace-only lines are dropped here and never reach the buffer.
        /// </summary>
        private void EnqueueLogLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            // The lock covers both the enqueue and the flag check. A flush that clears the flag
            // therefore cannot miss a line added at the same moment.
            lock (_logBufferLock)
            {
                _pendingLogLines.Enqueue(line);

                // A flush is already pending and will pick this line up, so no extra dispatcher
                // call is posted.
                if (_isLogFlushScheduled)
                {
                    return;
                }

                _isLogFlushScheduled = true;
            }

            // Posted at Background priority so input and rendering go first while many lines
            // arrive.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushPendingLogLines));
        }

        /// <summary>
        /// Runs on the UI thread and appends at most MaxLogLinesPerFlush lines per pass, then
        /// yields and posts itself again if lines remain. For example, with a limit of 200 and 450
        /// lines queued, three passes append 200, 200 and 50, and the last pass clears the flag.
        /// </summary>
        private void FlushPendingLogLines()
        {
            for (var processedCount = 0; processedCount < MaxLogLinesPerFlush;)
            {
                string? nextLine = null;

                // Each line is dequeued under the lock, but the append runs outside it so
                // producers are not blocked by UI work.
                lock (_logBufferLock)
                {
                    if (_pendingLogLines.Count == 0)
                    {
                        // Clearing the flag while still holding the lock lets the next
                        // EnqueueLogLine call schedule a new flush.
                        _isLogFlushScheduled = false;
                        break;
                    }

                    nextLine = _pendingLogLines.Dequeue();
                }

                // Only appended lines count toward the per-pass limit.
                if (!string.IsNullOrWhiteSpace(nextLine))
                {
                    AppendLogLineCore(nextLine);
                    processedCount++;
                }
            }

            // Reached when the batch limit stopped the loop. If the queue happens to be empty now,
            // the chain ends here; otherwise another pass is posted.
            lock (_logBufferLock)
            {
                if (_pendingLogLines.Count == 0)
                {
                    _isLogFlushScheduled = false;
                    return;
                }
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FlushPendingLogLines));
        }

        private void BtnPerakendeTakipWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            OpenWhatsAppProductInfo("Merhaba, PerakendeTakip yazılımı hakkında bilgi almak istiyorum. Satın alma detaylarını iletir misiniz?");
        }

        private void BtnTeknikServisTakipWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            OpenWhatsAppProductInfo("Merhaba, Teknik Servis Takip yazılımı hakkında bilgi almak istiyorum. Satın alma detaylarını iletir misiniz?");
        }

        private void BtnApartmanYonetimiInfo_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl("https://apartment-portal.example");
        }

        /// <summary>
        /// The message is percent-encoded with Uri.EscapeDataString, so spaces, commas and
        /// non-ASCII letters survive in the query string.
        /// </summary>
        private void OpenWhatsAppProductInfo(string message)
        {
            string url = "https://wa.me/000000000000?text=" + Uri.EscapeDataString(message);
            OpenExternalUrl(url);
        }

        /// <summary>
        /// With UseShellExecute set, the operating system opens the URL in the default handler. Any
        /// failure to start propagates to the calling click handler, which has no try block.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        private void BtnOpenInfo_Click(object sender, RoutedEventArgs e)
        {
            // The licence details are refreshed each time before the overlay becomes visible, so
            // the panel does not show stale data.
            RefreshLicenseInfoPanel();
            infoOverlay.Visibility = Visibility.Visible;
        }

        private void BtnCloseInfo_Click(object sender, RoutedEventArgs e)
        {
            infoOverlay.Visibility = Visibility.Collapsed;
        }

        private void BtnApplePanicAnalyzer_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Apple Panic Analyzer"))
            {
                return;
            }

            try
            {
                // Both this handler and the service-centre handler embed the same window type and
                // differ only in the section it opens on.
                OpenAppleServiceCenter(AppleServiceCenterSection.PanicAnalysis);
            }
            catch (Exception ex)
            {
                Log("Apple Panic Analyzer hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "Apple Panic Analyzer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnAppleServiceCenter_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Apple Servis Merkezi"))
            {
                return;
            }

            try
            {
                OpenAppleServiceCenter(AppleServiceCenterSection.HardwarePreAnalysis);
            }
            catch (Exception ex)
            {
                Log("Apple Servis Merkezi hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "Apple Servis Merkezi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnAndroidToIphoneTransfer_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Telefon Aktarım Merkezi"))
            {
                return;
            }

            try
            {
                ShowEmbeddedModule(new AndroidToIphoneTransferWindow(), "Telefon Aktarım Merkezi");
            }
            catch (Exception ex)
            {
                Log("Android Apple aktarim merkezi hatasi: " + ex.Message);
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Telefon Aktarım Merkezi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnAndroidFaultAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Android Arıza Analizi"))
            {
                return;
            }

            try
            {
                ShowEmbeddedModule(new AndroidFaultAnalysisWindow(), "Android Arıza Analizi");
            }
            catch (Exception ex)
            {
                Log("Android Arıza Analizi hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "Android Arıza Analizi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnFirmwareDownloadCenter_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Firmware İndirme Merkezi"))
            {
                return;
            }

            try
            {
                ShowEmbeddedModule(new FirmwareDownloadCenterWindow(), "Firmware İndirme Merkezi");
            }
            catch (Exception ex)
            {
                Log("Firmware Indirme Merkezi hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "Firmware İndirme Merkezi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnKnowledgeCenter_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Akıllı Çözüm Merkezi"))
            {
                return;
            }

            try
            {
                var token = GetKnowledgeApiToken();
                var session = CustomerSessionStore.Current;
                // Compares the session against two fixed identifiers; a missing session makes both
                // comparisons false.
                var isAdmin = session?.CustomerId == 900000000 ||
                              session?.LicenseId == 900000001;
                ShowEmbeddedModule(new KnowledgeSearchWindow(token, isAdmin), "Akıllı Çözüm Merkezi");
            }
            catch (Exception ex)
            {
                Log("Akıllı Çözüm Merkezi hatası: " + ex.Message);
                MessageBox.Show(
                    this,
                    "Akıllı Çözüm Merkezi açılırken hata oluştu: " + ex.Message,
                    "Akıllı Çözüm Merkezi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private string GetKnowledgeApiToken()
        {
            if (!string.IsNullOrWhiteSpace(CustomerSessionStore.PersistedUserName))
                return CustomerSessionStore.PersistedUserName.Trim();

            return _licenseService.GetStoredLicenseToken();
        }


        private void BtnHardwareTestLogAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Donanım Test Log Analizi"))
            {
                return;
            }

            try
            {
                ShowEmbeddedModule(new HardwareTestReportAnalysisWindow(), "Donanım Test Log Analizi");
            }
            catch (Exception ex)
            {
                Log("Donanım Test Log Analizi hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "Donanım Test Log Analizi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnSamsungFirmwareFlash_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Samsung Yazılım Yükleme"))
            {
                return;
            }

            try
            {
                // This flashing module is created once and reused on later clicks, so its state is
                // kept between openings. CloseEmbeddedModule puts its content back so it can be
                // embedded again.
                _samsungFirmwareFlashWindow ??= new SamsungFirmwareFlashWindow(licensedAccessGranted: true);
                ShowEmbeddedModule(_samsungFirmwareFlashWindow, "Samsung Yazılım Yükleme");
            }
            catch (Exception ex)
            {
                Log("Samsung Yazılım Yükleme hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "Samsung Yazılım Yükleme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnXiaomiFastbootFlash_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("Xiaomi Yazılım Yükleme"))
            {
                return;
            }

            try
            {
                // Cached and reused in the same way as the other flashing module, unlike the other
                // modules, which get a new window on each click.
                _xiaomiFastbootFlashWindow ??= new XiaomiFastbootFlashWindow();
                ShowEmbeddedModule(_xiaomiFastbootFlashWindow, "Xiaomi Yazılım Yükleme");
            }
            catch (Exception ex)
            {
                Log("Xiaomi Yazılım Yükleme hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "Xiaomi Yazılım Yükleme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnMtkUnlockRelock_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireLicensedAccess("MTK Bootloader Unlock / Relock"))
            {
                return;
            }

            try
            {
                ShowEmbeddedModule(new MtkUnlockRelockWindow(), "MTK Bootloader Unlock / Relock");
            }
            catch (Exception ex)
            {
                Log("MTK Unlock / Relock hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "MTK Bootloader Unlock / Relock",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnMtkPartitionManager_Click(object sender, RoutedEventArgs e)
        {
            if (!IsMtkPartitionManagerAvailable())
            {
                Log("MTK Partition Manager pasif.");
                return;
            }

            if (!RequireLicensedAccess("MTK Partition Manager"))
            {
                return;
            }

            try
            {
                ShowEmbeddedModule(new MtkPartitionManagerWindow(), "MTK Partition Manager");
            }
            catch (Exception ex)
            {
                Log("MTK Partition Manager hatasi: " + ex.Message);

                MessageBox.Show(
                    this,
                    ex.Message,
                    "MTK Partition Manager",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private static bool IsMtkPartitionManagerAvailable()
        {
            return false;
        }

        /// <summary>
        /// Moves the module window's root element into the host panel without ever showing the
        /// window itself. Any module already embedded is closed first, so only one module is
        /// embedded at a time.
        /// </summary>
        private void ShowEmbeddedModule(Window moduleWindow, string title)
        {
            // Closing first also restores the status panel's visibility. The snapshot taken below
            // therefore records the state before any module was embedded, not the collapsed state.
            CloseEmbeddedModule();

            // A window whose content is not a UIElement cannot be hosted, so it is closed and the
            // caller's catch block reports the error.
            if (moduleWindow.Content is not UIElement moduleContent)
            {
                moduleWindow.Close();
                throw new InvalidOperationException("Modul arayuzu yuklenemedi.");
            }

            moduleWindow.Owner = this;
            // The content must be detached from the window before the host takes it, because a WPF
            // element can have only one logical parent.
            moduleWindow.Content = null;
            _embeddedModuleWindow = moduleWindow;
            // If the module closes its own window, this handler tears down the embedded panel.
            moduleWindow.Closed += EmbeddedModuleWindow_Closed;

            txtEmbeddedModuleTitle.Text = title;
            // The module window is never shown, so its own Loaded work runs when its content loads
            // in the host, once per embedding.
            if (moduleContent is FrameworkElement contentElement)
            {
                // The handler removes itself on first use, so Loaded is forwarded once per
                // embedding even if the content later reloads inside the host.
                RoutedEventHandler? raiseWindowLoaded = null;
                raiseWindowLoaded = (_, _) =>
                {
                    contentElement.Loaded -= raiseWindowLoaded;
                    moduleWindow.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent, moduleWindow));
                };
                contentElement.Loaded += raiseWindowLoaded;
            }
            embeddedModuleHost.Content = moduleContent;

            // Restored by CloseEmbeddedModule, so the status panel returns to whatever state it
            // had before embedding.
            _statusPanelVisibilityBeforeEmbedded = statusPanel.Visibility;
            statusPanel.Visibility = Visibility.Collapsed;

            embeddedModulePanel.Visibility = Visibility.Visible;
            embeddedModulePanel.Focus();
            Log(title + " ana panel icinde acildi.");
            // The activity entry records the module title together with the currently selected
            // device.
            SelriZa.UI.Services.ActivityLogService.Track("Screen", "Opened", "Opened", title, _currentDevice);
        }

        /// <summary>
        /// Ignores Closed events from windows that are no longer the embedded one, so a stale
        /// window cannot tear down a newer module.
        /// </summary>
        private void EmbeddedModuleWindow_Closed(object? sender, EventArgs e)
        {
            if (!ReferenceEquals(sender, _embeddedModuleWindow))
            {
                return;
            }

            CloseEmbeddedModule();
        }

        private void BtnCloseEmbeddedModule_Click(object sender, RoutedEventArgs e)
        {
            CloseEmbeddedModule();
        }

        /// <summary>
        /// Detaches the current module from the host and returns its content to its window, without
        /// closing the window. This lets the cached flashing windows pass the content check in
        /// ShowEmbeddedModule when they are embedded again. It is safe to call when nothing is
        /// embedded: only the panel visibility is reset then.
        /// </summary>
        private void CloseEmbeddedModule()
        {
            var closingWindow = _embeddedModuleWindow;
            var moduleContent = embeddedModuleHost.Content as UIElement;

            embeddedModuleHost.Content = null;
            embeddedModulePanel.Visibility = Visibility.Collapsed;
            statusPanel.Visibility = _statusPanelVisibilityBeforeEmbedded;

            if (closingWindow is not null)
            {
                // Unsubscribing first keeps a later Close on this window from running the teardown
                // again against a newer module.
                closingWindow.Closed -= EmbeddedModuleWindow_Closed;

                // Content is handed back only when the window has none, so content the module set
                // itself is not overwritten.
                if (moduleContent is not null && closingWindow.Content is null)
                {
                    closingWindow.Content = moduleContent;
                }

                _embeddedModuleWindow = null;
            }
        }

        private void OpenAppleServiceCenter(AppleServiceCenterSection section)
        {
            ShowEmbeddedModule(new AppleServiceCenterWindow(section), "Apple Servis Merkezi");
        }

        private void BtnOpenSettings_Click(object sender, RoutedEventArgs e)
        {
            // The password boxes are cleared on every opening, so values typed earlier are not
            // kept.
            txtCurrentLicensePassword.Password = string.Empty;
            txtNewLicensePassword.Password = string.Empty;
            txtConfirmLicensePassword.Password = string.Empty;
            // The hint depends on whether an API session is active, because a password change
            // needs one.
            txtPasswordChangeStatus.Text = CustomerSessionStore.HasActiveSession
                ? "Mevcut sifre, yeni sifre ve tekrarini girin."
                : "Sifre degistirmek icin API oturumu gerekli.";

            settingsOverlay.Visibility = Visibility.Visible;
        }

        private void BtnCloseSettings_Click(object sender, RoutedEventArgs e)
        {
            settingsOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The async void handlers rely on RunDriverInstallerAsync catching its own errors. Only
        /// the path checks run outside its try block, and those do not throw.
        /// </summary>
        private async void BtnInstallAdbDriver_Click(object sender, RoutedEventArgs e)
        {
            await RunDriverInstallerAsync("ADB");
        }

        private async void BtnInstallSamsungDriver_Click(object sender, RoutedEventArgs e)
        {
            await RunDriverInstallerAsync("Samsung");
        }

        private async void BtnInstallMtkDriver_Click(object sender, RoutedEventArgs e)
        {
            await RunDriverInstallerAsync("MTK");
        }

        private async void BtnInstallQualcommDriver_Click(object sender, RoutedEventArgs e)
        {
            await RunDriverInstallerAsync("Qualcomm");
        }

        private async void BtnInstallUnisocDriver_Click(object sender, RoutedEventArgs e)
        {
            await RunDriverInstallerAsync("Unisoc");
        }

        private async void BtnInstallAppleDriver_Click(object sender, RoutedEventArgs e)
        {
            await RunDriverInstallerAsync("Apple");
        }

        private async void BtnInstallAllDrivers_Click(object sender, RoutedEventArgs e)
        {
            await RunDriverInstallerAsync("All");
        }

        private void BtnOpenDriverInstallLog_Click(object sender, RoutedEventArgs e)
        {
            // Fixed path in the user's temp folder. This handler only opens the file and shows a
            // status message if it is missing.
            var logPath = Path.Combine(Path.GetTempPath(), "SelriZa_USB_DriverInstall.log");

            if (!File.Exists(logPath))
            {
                txtDriverInstallStatus.Text = "Driver log dosyasi henuz olusmadi.";
                return;
            }

            // The log opens in the application the shell associates with the file type.
            Process.Start(new ProcessStartInfo
            {
                FileName = logPath,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Checks that the installer script and the driver folder exist, then runs the installer
        /// off the UI thread and turns its exit code into a status line. The install buttons are
        /// disabled for the whole run so two installs cannot overlap.
        /// </summary>
        private async Task RunDriverInstallerAsync(string category)
        {
            var scriptPath = DriverInstallerService.ResolveDriverInstallerScriptPath();
            var driverRoot = DriverInstallerService.ResolveDriverRootPath();

            // A missing script or driver folder stops the run before the buttons are disabled, so
            // no re-enabling is needed on these paths.
            if (string.IsNullOrWhiteSpace(scriptPath) || !File.Exists(scriptPath))
            {
                txtDriverInstallStatus.Text = "Driver kurulum scripti bulunamadi.";
                return;
            }

            if (string.IsNullOrWhiteSpace(driverRoot) || !Directory.Exists(driverRoot))
            {
                txtDriverInstallStatus.Text = "Driver klasoru bulunamadi.";
                return;
            }

            SetDriverInstallButtonsEnabled(false);
            txtDriverInstallStatus.Text = category == "All"
                ? "Tum driver kurulumlari baslatiliyor..."
                : category + " driver kurulumu baslatiliyor...";

            // Started before the run so the success and failure entries both carry the elapsed
            // duration.
            var activityStartedAt = Stopwatch.StartNew();
            SelriZa.UI.Services.ActivityLogService.Track("Driver", "Install", "Started", $"Kategori: {category}");

            try
            {
                // Task.Run keeps the blocking process call off the dispatcher. The status update
                // after the await runs back on the UI thread.
                var exitCode = await Task.Run(() =>
                {
                    return DriverInstallerService.RunDriverInstallerProcess(
                        scriptPath,
                        driverRoot,
                        category);
                });

                // Exit codes 0, 2, 3 and 5 have their own messages. Any other code gets a generic
                // message that includes the number. For example, code 5 reports that administrator
                // consent was not given.
                txtDriverInstallStatus.Text = exitCode switch
                {
                    0 => "Driver kurulumu tamamlandi. Detay icin Log Ac.",
                    2 => "Kurulacak driver islemi bulunamadi. Log Ac ile kontrol edin.",
                    3 => "Driver kurulumu eksik veya uyari ile bitti. Log Ac ile kontrol edin.",
                    5 => "Driver kurulumu icin yonetici izni gerekli. UAC onayi verilmedi.",
                    _ => "Driver kurulumu tamamlanamadi. Log Ac ile kontrol edin. Kod: " + exitCode
                };

                // Only exit code 0 is logged as a success. Codes 2, 3 and 5 are recorded as
                // failures even though their status text is milder.
                SelriZa.UI.Services.ActivityLogService.Track("Driver", "Install", exitCode == 0 ? "Success" : "Failed",
                    $"Kategori: {category}, Cikis kodu: {exitCode}", null, activityStartedAt.Elapsed);
            }
            catch (Exception ex)
            {
                txtDriverInstallStatus.Text = "Driver kurulumu baslatilamadi: " + ex.Message;
                SelriZa.UI.Services.ActivityLogService.Track("Driver", "Install", "Failed",
                    $"Kategori: {category}, Hata: {ex.Message}", null, activityStartedAt.Elapsed);
            }
            finally
            {
                // Runs on success, on a caught error and on a non-zero exit code alike, so the
                // buttons never stay disabled.
                SetDriverInstallButtonsEnabled(true);
            }
        }

        private void SetDriverInstallButtonsEnabled(bool isEnabled)
        {
            btnInstallAdbDriver.IsEnabled = isEnabled;
            btnInstallSamsungDriver.IsEnabled = isEnabled;
            btnInstallMtkDriver.IsEnabled = isEnabled;
            btnInstallQualcommDriver.IsEnabled = isEnabled;
            btnInstallUnisocDriver.IsEnabled = isEnabled;
            btnInstallAppleDriver.IsEnabled = isEnabled;
            btnInstallAllDrivers.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Each theme button applies the theme at once, then saves it for the next start.
        /// </summary>
        private void BtnThemeBlack_Click(object sender, RoutedEventArgs e)
        {
            ApplyUiTheme("Black");
            SaveUiSettings("Black");
            txtProgressStatus.Text = "Tema: Dark Siyah";
        }

        private void BtnThemeMetal_Click(object sender, RoutedEventArgs e)
        {
            ApplyUiTheme("Metal");
            SaveUiSettings("Metal");
            txtProgressStatus.Text = "Tema: Metalik Gri";
        }

        private void BtnThemeWhite_Click(object sender, RoutedEventArgs e)
        {
            ApplyUiTheme("White");
            SaveUiSettings("White");
            txtProgressStatus.Text = "Tema: White";
        }

        /// <summary>
        /// Falls back to the Black theme when the file is missing, the JSON cannot be read, the
        /// JSON deserialises to null or no theme is stored.
        /// </summary>
        private void LoadUiSettings()
        {
            try
            {
                if (!File.Exists(UiSettingsPath))
                {
                    ApplyUiTheme("Black");
                    return;
                }

                var json = File.ReadAllText(UiSettingsPath);
                var settings = JsonSerializer.Deserialize<UiSettings>(json);

                // A stored name other than White or Metal also ends up as Black, through the
                // default branch of ApplyUiTheme.
                ApplyUiTheme(settings?.Theme ?? "Black");
            }
            catch
            {
                ApplyUiTheme("Black");
            }
        }

        /// <summary>
        /// Write errors are swallowed. The theme then stays applied for this session but is not
        /// remembered.
        /// </summary>
        private void SaveUiSettings(string theme)
        {
            try
            {
                Directory.CreateDirectory(UiSettingsFolder);

                var settings = new UiSettings
                {
                    Theme = theme
                };

                // Indented JSON keeps the settings file readable if it is edited by hand.
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                File.WriteAllText(UiSettingsPath, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The theme name is compared case-insensitively against White and Metal, and anything else
        /// gets the Black palette. The same set of keys is written in every branch, so switching
        /// themes fully replaces the previous theme's brushes.
        /// </summary>
        private void ApplyUiTheme(string theme)
        {
            if (string.Equals(theme, "White", StringComparison.OrdinalIgnoreCase))
            {
                SetBrush("BackgroundMain", "#E4EBF4");
                SetBrush("BackgroundShell", "#D3DFEC");
                SetBrush("BackgroundPanel", "#EEF4FA");
                SetBrush("BackgroundCard", "#F6FAFE");
                SetBrush("BackgroundCardSoft", "#EAF2FA");

                SetBrush("BorderSoft", "#AFC0D4");
                SetBrush("BorderBright", "#7890AD");

                SetBrush("TextPrimary", "#111827");
                SetBrush("TextSecondary", "#334155");
                SetBrush("TextMuted", "#64748B");

                // Only the White palette uses diagonal gradients for card and menu surfaces. The
                // other two palettes store solid brushes under these keys, so templates using them
                // must accept any Brush.
                SetLinearBrush("CardSurfaceBrush", "#FBFDFF", "#EEF5FC");
                SetLinearBrush("MenuButtonSurfaceBrush", "#F2F8FF", "#DFEAF6");
                SetLinearBrush("MenuButtonHoverBrush", "#EAF5FF", "#D8ECFF");
                SetLinearBrush("DashboardCardSurfaceBrush", "#F9FCFF", "#EDF5FE");
                SetLinearBrush("DashboardCardHoverBrush", "#EEF8FF", "#DCEEFF");
                SetLinearBrush("EcosystemCardSurfaceBrush", "#F7FBFF", "#EAF2FB");
                SetBrush("QuickActionIconSurfaceBrush", "#DFEFFB");
                SetSystemBrushes("#F6FAFE", "#111827");
                return;
            }

            if (string.Equals(theme, "Metal", StringComparison.OrdinalIgnoreCase))
            {
                SetBrush("BackgroundMain", "#171A20");
                SetBrush("BackgroundShell", "#20242B");
                SetBrush("BackgroundPanel", "#252A33");
                SetBrush("BackgroundCard", "#2C333E");
                SetBrush("BackgroundCardSoft", "#232934");

                SetBrush("BorderSoft", "#4B5563");
                SetBrush("BorderBright", "#7B8494");

                SetBrush("TextPrimary", "#F3F4F6");
                SetBrush("TextSecondary", "#D1D5DB");
                SetBrush("TextMuted", "#A7B0BE");

                SetBrush("CardSurfaceBrush", "#2C333E");
                SetBrush("MenuButtonSurfaceBrush", "#232934");
                SetBrush("MenuButtonHoverBrush", "#303744");
                SetBrush("DashboardCardSurfaceBrush", "#2C333E");
                SetBrush("DashboardCardHoverBrush", "#343C49");
                SetBrush("EcosystemCardSurfaceBrush", "#252C38");
                SetBrush("QuickActionIconSurfaceBrush", "#24384D");
                SetSystemBrushes("#2C333E", "#F3F4F6");
                return;
            }

            SetBrush("BackgroundMain", "#070B14");
            SetBrush("BackgroundShell", "#0B1220");
            SetBrush("BackgroundPanel", "#0D1626");
            SetBrush("BackgroundCard", "#101827");
            SetBrush("BackgroundCardSoft", "#121C2E");

            SetBrush("BorderSoft", "#243047");
            SetBrush("BorderBright", "#35557B");

            SetBrush("TextPrimary", "#E5EDF7");
            SetBrush("TextSecondary", "#B7C4D7");
            SetBrush("TextMuted", "#7F8EA4");

            SetBrush("CardSurfaceBrush", "#101827");
            SetBrush("MenuButtonSurfaceBrush", "#0B1220");
            SetBrush("MenuButtonHoverBrush", "#16243A");
            SetBrush("DashboardCardSurfaceBrush", "#101827");
            SetBrush("DashboardCardHoverBrush", "#172A44");
            SetBrush("EcosystemCardSurfaceBrush", "#0D1626");
            SetBrush("QuickActionIconSurfaceBrush", "#10243A");
            SetSystemBrushes("#101827", "#E5EDF7");
        }

        private void SetBrush(string key, string hex)
        {
            // Replacing the entry in the window's resource dictionary updates elements that
            // reference the key with DynamicResource. ConvertFromString throws on a malformed hex
            // string.
            Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
        }

        private void SetLinearBrush(string key, string startHex, string endHex)
        {
            // StartPoint (0,0) and EndPoint (1,1) run the gradient from the top-left corner to the
            // bottom-right corner of each element.
            Resources[key] = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString(startHex), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString(endHex), 1)
                }
            };
        }

        /// <summary>
        /// Overrides the system colour keys in this window's resources, so controls whose default
        /// templates use system colours follow the theme. The window and control backgrounds share
        /// one brush, and both text keys share another.
        /// </summary>
        private void SetSystemBrushes(string surfaceHex, string textHex)
        {
            var surfaceBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(surfaceHex));
            var textBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(textHex));

            Resources[SystemColors.WindowBrushKey] = surfaceBrush;
            Resources[SystemColors.ControlBrushKey] = surfaceBrush;
            Resources[SystemColors.ControlTextBrushKey] = textBrush;
            Resources[SystemColors.WindowTextBrushKey] = textBrush;
        }
        /// <summary>
        /// Checks for an update without showing dialogs on failure. It returns quietly unless the
        /// check succeeded, reports an update and supplies a manifest. The manifest and flag are
        /// stored before the UI is touched, so UpdateUpdateInfoPanel and the enforcement step can
        /// read them.
        /// </summary>
        private async Task CheckForUpdatesSilentlyAsync()
        {
            try
            {
                Log("Update kontrolu basladi...");

                var result = await _updateCheckService.CheckForUpdatesAsync();

                Log("Update Success: " + result.Success);
                Log("Update Available: " + result.IsUpdateAvailable);
                Log("Local Version: " + result.CurrentVersion);
                Log("Remote Version: " + result.LatestVersion);
                Log("Manifest Null: " + (result.Manifest == null));

                if (!result.Success ||
                    !result.IsUpdateAvailable ||
                    result.Manifest == null)
                {
                    return;
                }

                _latestUpdateManifest = result.Manifest;
                _isUpdateAvailable = true;

                // Dispatcher.Invoke blocks until the panel is updated on the UI thread, so it is
                // current before enforcement runs.
                Dispatcher.Invoke(UpdateUpdateInfoPanel);

                Log("Update paneli gosterildi.");
                // InvokeAsync with an async lambda returns a dispatcher operation wrapping a Task.
                // The first await gets that inner Task, and the second waits for enforcement to
                // finish. An error there reaches the catch below and is only logged.
                await await Dispatcher.InvokeAsync(() => EnforceMandatoryUpdateAsync());
            }
            catch (Exception ex)
            {
                Log("Update kontrol hatasi: " + ex.Message);
            }
        }
    }
}
