/*
 * A WPF view for moving data from one Android phone to a second Android phone, with extra iPhone
 * mode text, device status and preflight logic. A 7-second DispatcherTimer polls the preflight
 * service for connected devices. Only authorized Android devices are listed, and the chosen source
 * is always left out of the target list. The preflight run, the optional backup and the transfer
 * each call the preflight and preparation services, feeding progress messages into a shared log
 * grid. SetOperationState and InvalidatePreflight keep the button states in step: Start needs no
 * stored preflight because the transfer runs its own, while backup needs a successful one.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelriZa.UI.Models.Transfer;
using SelriZa.UI.Services.Transfer;

namespace SelriZa.UI.Views;

public partial class AndroidToIphoneTransferView : UserControl
{
    /// <summary>
    /// Runs on the UI thread, so its Tick handler can touch controls directly; it is stopped while
    /// an operation or preflight runs so device lists do not change under it.
    /// </summary>
    private readonly DispatcherTimer _deviceTimer;
    /// <summary>
    /// Replaced on each preflight-button click; the previous source is cancelled first, so only the
    /// newest preflight keeps running.
    /// </summary>
    private CancellationTokenSource? _preflightCancellation;
    /// <summary>
    /// Recreated on every detection pass with a 6-second timeout, and cancelled when the view
    /// unloads so a pending detection ends quietly.
    /// </summary>
    private CancellationTokenSource? _detectionCancellation;
    /// <summary>
    /// Re-entrancy guard: a timer tick that arrives while a detection is still awaiting is skipped
    /// rather than queued.
    /// </summary>
    private bool _detectionRunning;
    /// <summary>
    /// Set while the code itself replaces combo box items or selection, so AndroidSelection_Changed
    /// does not treat those changes as user choices.
    /// </summary>
    private bool _updatingDeviceLists;
    /// <summary>
    /// Result of the last preflight; the backup handler refuses to run unless it is present and
    /// CanContinue is true.
    /// </summary>
    private AndroidToIphonePreflightResult? _lastPreflight;
    /// <summary>
    /// Shared by backup and transfer and cancelled by the Stop button; a new source is created at
    /// the start of each operation.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private readonly AndroidToIphonePreflightService _preflightService = new();
    private readonly AndroidToIphonePreparationService _preparationService = new();
    /// <summary>
    /// Set only by a successful backup or transfer; verification and the Verify button both depend
    /// on it being non-blank.
    /// </summary>
    private string _lastBackupFolder = string.Empty;
    /// <summary>
    /// Bound to the grid during backup and transfer so progress rows appear live; a
    /// preflight-button run swaps the grid to its own check list instead.
    /// </summary>
    private readonly ObservableCollection<TransferPreflightCheck> _transferLog = new();

    public AndroidToIphoneTransferView()
    {
        // The timer is wired here but started only in the Loaded handler, so no polling happens
        // before the view is shown.
        InitializeComponent();
        _deviceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(7)
        };
        _deviceTimer.Tick += DeviceTimer_Tick;
    }

    private async void TransferView_Loaded(object sender, RoutedEventArgs e)
    {
        // Keep the merkez simple: source Android, target Android/iPhone.
        rbTargetAndroid.IsChecked = true;
        // Both radio buttons are set explicitly so the Android target mode is the starting state
        // whatever the markup says.
        rbTargetIphone.IsChecked = false;
        cmbTargetPlatform.SelectedIndex = 0;
        iphoneModeOptions.Visibility = Visibility.Collapsed;
        cmbTargetAndroid.Visibility = Visibility.Visible;
        chkSamePhoneNumber.IsChecked = true;
        UpdateModeInformation();
        // Started before the first refresh; if a tick fires while that refresh is still awaiting,
        // the _detectionRunning guard skips it.
        _deviceTimer.Start();
        await RefreshDetectedDevicesAsync().ConfigureAwait(true);
    }

    private void TransferView_Unloaded(object sender, RoutedEventArgs e)
    {
        _deviceTimer.Stop();
        // Cancelling makes an in-flight DetectDevicesAsync end with OperationCanceledException,
        // which RefreshDetectedDevicesAsync swallows.
        _detectionCancellation?.Cancel();
    }

    private async void DeviceTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshDetectedDevicesAsync();
    }

    /// <summary>
    /// Refreshes both device combo boxes and the status texts from one detection pass, keeping
    /// earlier selections by serial when those devices are still present.
    /// </summary>
    private async Task RefreshDetectedDevicesAsync()
    {
        if (_detectionRunning) return;
        _detectionRunning = true;
        // The guard above means any earlier source has already finished, so cancelling and
        // disposing it here only releases it.
        _detectionCancellation?.Cancel();
        _detectionCancellation?.Dispose();
        // The 6-second limit is shorter than the 7-second timer interval, so a detection that
        // hangs is cut off before the next tick.
        _detectionCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        try
        {
            TransferDeviceDetectionResult result;
            try
            {
                result = await _preflightService.DetectDevicesAsync(_detectionCancellation.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // A timed-out or cancelled detection leaves the lists and texts as they were; the
                // finally block still clears the running flag.
                return;
            }

            // Serials are read before ItemsSource is replaced, because replacing the items clears
            // the current selection.
            string? previousSource = (cmbSourceAndroid.SelectedItem as DetectedAndroidTransferDevice)?.Serial;
            string? previousTarget = (cmbTargetAndroid.SelectedItem as DetectedAndroidTransferDevice)?.Serial;
            var sourceDevices = result.AndroidDevices.Where(x => x.Authorized).ToList();

            // Operational safety: only devices with completed USB authorization may be used.
            _updatingDeviceLists = true;
            cmbSourceAndroid.ItemsSource = sourceDevices;
            // Keeps the previously chosen source if its serial is still listed; otherwise it falls
            // back to the first authorized device, or null when none is authorized.
            cmbSourceAndroid.SelectedItem = sourceDevices.FirstOrDefault(x => x.Serial == previousSource)
                ?? sourceDevices.FirstOrDefault();
            // Must come after the source selection is set, because the target list is built by
            // excluding whatever source is selected at that moment.
            RefreshTargetAndroidDeviceList(sourceDevices, previousTarget);
            _updatingDeviceLists = false;

            var sourceDevice = cmbSourceAndroid.SelectedItem as DetectedAndroidTransferDevice;
            // Fallback chain: selected source model, then the detected model when a phone is
            // connected but not authorized (and so filtered out), then a waiting message.
            txtAndroidDevice.Text = sourceDevice?.Model
                ?? (result.AndroidConnected ? result.AndroidModel : "Android cihaz bekleniyor");
            txtAndroidConnection.Text = result.AndroidDetail;
            txtAndroidConnection.Foreground = result.AndroidAuthorized
                ? System.Windows.Media.Brushes.LightGreen
                : System.Windows.Media.Brushes.Gold;

            // In Android-target mode the right-hand panel describes the selected target phone;
            // otherwise it shows the iPhone detection result.
            if (rbTargetAndroid.IsChecked == true)
            {
                var targetDevice = cmbTargetAndroid.SelectedItem as DetectedAndroidTransferDevice;
                txtIphoneDevice.Text = targetDevice?.Model ?? "Hedef Android bekleniyor";
                txtIphoneConnection.Text = targetDevice != null
                    ? "ADB hazir"
                    : "Ikinci Android cihazi baglayin";
                txtIphoneConnection.Foreground = targetDevice != null
                    ? System.Windows.Media.Brushes.LightGreen
                    : System.Windows.Media.Brushes.Gold;
            }
            else
            {
            txtIphoneDevice.Text = result.IphoneConnected ? "iPhone bagli" : "iPhone bekleniyor";
            txtIphoneConnection.Text = result.IphoneDetail;
            txtIphoneConnection.Foreground = result.IphoneConnected
                ? System.Windows.Media.Brushes.LightGreen
                : System.Windows.Media.Brushes.Gold;
            }
        }
        finally
        {
            _detectionRunning = false;
        }
    }

    /// <summary>
    /// The IsLoaded guard ignores changes raised before the view has loaded.
    /// </summary>
    private void IphoneMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        UpdateModeInformation();

        // Mark any previous preflight as obsolete so the user cannot accidentally
        // run the old restore path after changing the target mode.
        btnStartTransfer.IsEnabled = false;
        // Only Start is turned off here; _lastPreflight and the backup button are left unchanged.
        txtTransferStatus.Text = "Aktarim ayari degisti. Aktarimi Baslat dendigi anda program yeniden kontrol eder.";
    }

    private void TargetPlatform_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // IsChecked is a nullable bool, so comparing with true treats an unset state as the iPhone
        // target.
        bool toAndroid = rbTargetAndroid.IsChecked == true;
        iphoneModeOptions.Visibility = toAndroid ? Visibility.Collapsed : Visibility.Visible;
        cmbTargetAndroid.Visibility = toAndroid ? Visibility.Visible : Visibility.Collapsed;
        chkSamePhoneNumber.IsEnabled = false;
        txtIphoneDevice.Text = toAndroid ? "Hedef Android bekleniyor" : "iPhone bekleniyor";
        txtIphoneConnection.Text = toAndroid ? "Ikinci Android cihazi baglayin" : "iPhone USB ile bekleniyor";
        UpdateModeInformation();
        // Resets the stored preflight, since its results were gathered for the old target
        // platform.
        InvalidatePreflight("Hedef platform degisti. Aktarimi Baslat dendigi anda program yeniden kontrol eder.");
    }

    private void TargetPlatformCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // Any selection in the platform combo moves the radio buttons back to the Android target.
        rbTargetAndroid.IsChecked = true;
        rbTargetIphone.IsChecked = false;
    }

    private void AndroidSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic list updates are ignored here so the refresh code does not clear the
        // preflight or rebuild lists recursively.
        if (!IsLoaded || _updatingDeviceLists) return;

        // Only a change of source rebuilds the target list; choosing a different target does not.
        if (ReferenceEquals(sender, cmbSourceAndroid))
        {
            // The source selection directly controls whether the same phone can
            // also be offered as a target. This prevents the impossible A->A flow.
            var sourceDevices = (cmbSourceAndroid.ItemsSource as IEnumerable<DetectedAndroidTransferDevice>)?.ToList()
                ?? [];
            RefreshTargetAndroidDeviceList(
                sourceDevices,
                (cmbTargetAndroid.SelectedItem as DetectedAndroidTransferDevice)?.Serial);
        }

        // The panel texts are only rewritten in Android-target mode; in iPhone mode they keep
        // showing detection results.
        if (rbTargetAndroid.IsChecked == true)
        {
            var source = cmbSourceAndroid.SelectedItem as DetectedAndroidTransferDevice;
            var target = cmbTargetAndroid.SelectedItem as DetectedAndroidTransferDevice;
            txtAndroidDevice.Text = source?.Model ?? "Kaynak Android bekleniyor";
            txtIphoneDevice.Text = target?.Model ?? "Hedef Android bekleniyor";
            txtIphoneConnection.Text = target != null ? "ADB hazir" : "Ikinci Android cihazi baglayin";
            txtIphoneConnection.Foreground = target != null
                ? System.Windows.Media.Brushes.LightGreen
                : System.Windows.Media.Brushes.Gold;
        }

        InvalidatePreflight("Cihaz secimi degisti. Aktarimi Baslat dendigi anda program yeniden kontrol eder.");
    }

    /// <summary>
    /// Builds the target list as every authorized device except the selected source, reselects the
    /// preferred serial when possible and updates the target panel text.
    /// </summary>
    private void RefreshTargetAndroidDeviceList(
        IReadOnlyCollection<DetectedAndroidTransferDevice> authorizedDevices,
        string? preferredTargetSerial)
    {
        // Example: authorized devices A, B and C with source B gives targets A and C; a preferred
        // target of B falls back to A.
        string? sourceSerial = (cmbSourceAndroid.SelectedItem as DetectedAndroidTransferDevice)?.Serial;
        var targetDevices = authorizedDevices
            .Where(x => !IsSameAndroidDevice(x.Serial, sourceSerial))
            .ToList();
        var selectedTarget = targetDevices.FirstOrDefault(x => IsSameAndroidDevice(x.Serial, preferredTargetSerial))
            ?? targetDevices.FirstOrDefault();
        // The previous flag value is saved and restored so a caller that already set it, such as
        // RefreshDetectedDevicesAsync, keeps it set after this returns.
        bool wasUpdating = _updatingDeviceLists;
        _updatingDeviceLists = true;
        cmbTargetAndroid.ItemsSource = targetDevices;
        cmbTargetAndroid.SelectedItem = selectedTarget;
        _updatingDeviceLists = wasUpdating;

        if (rbTargetAndroid.IsChecked == true)
        {
            txtIphoneDevice.Text = selectedTarget?.Model ?? "Hedef Android bekleniyor";
            txtIphoneConnection.Text = selectedTarget != null ? "ADB hazir" : "Ikinci Android cihazi baglayin";
            txtIphoneConnection.Foreground = selectedTarget != null
                ? System.Windows.Media.Brushes.LightGreen
                : System.Windows.Media.Brushes.Gold;
        }
    }

    /// <summary>
    /// Compares serials ignoring case and surrounding spaces, so " abc1 " matches "ABC1"; a blank
    /// or null serial never matches anything, so a missing source excludes no target.
    /// </summary>
    private static bool IsSameAndroidDevice(string leftSerial, string? rightSerial)
    {
        return !string.IsNullOrWhiteSpace(leftSerial)
            && !string.IsNullOrWhiteSpace(rightSerial)
            && string.Equals(leftSerial.Trim(), rightSerial.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Forgets the stored preflight, so the backup button, which requires it, stays off. Start
    /// stays available outside a running operation because BtnStartTransfer_Click runs its own
    /// preflight before transferring.
    /// </summary>
    private void InvalidatePreflight(string message)
    {
        _lastPreflight = null;
        btnPrepareBackup.IsEnabled = false;
        // The Cancel button is visible only while an operation runs (see SetOperationState), so
        // Start is re-enabled only when nothing is in progress.
        btnStartTransfer.IsEnabled = btnCancelOperation.Visibility != Visibility.Visible;
        btnVerifyTransfer.IsEnabled = false;
        txtTransferStatus.Text = message;
    }

    /// <summary>
    /// Sets the mode title, capability list, note and Start caption for the current target, and
    /// keeps the same-number checkbox disabled in every branch.
    /// </summary>
    private void UpdateModeInformation()
    {
        if (rbTargetAndroid.IsChecked == true)
        {
            txtModeTitle.Text = "Android cihaz aktarimi";
            txtModeTitle.Foreground = System.Windows.Media.Brushes.LightGreen;
            txtModeCapabilities.Text = "Rehber  |  Fotograf  |  Video  |  WhatsApp Medya  |  Dosyalar  |  User App APK";
            txtModeNote.Text = "Aktarimi Baslat dendigi anda program secilen verileri otomatik okur, hedef Android'e yazar ve rapor olusturur.";
            btnStartTransfer.Content = "Aktarımı Başlat";
            chkSamePhoneNumber.IsEnabled = false;
            // The Android branch returns early so none of the iPhone setup or limited texts below
            // are applied.
            return;
        }

        // In iPhone mode, the setup option selects the full-transfer texts; any other option gives
        // the limited ones.
        bool setup = rbSetupIphone.IsChecked == true;
        txtModeTitle.Text = setup ? "Tam aktarim kullanilabilir" : "Sinirli aktarim kullanilabilir";
        txtModeTitle.Foreground = setup ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.Gold;
        txtModeCapabilities.Text = setup
            ? "Rehber  |  Fotograf  |  Video  |  WhatsApp"
            : "Rehber  |  Fotograf  |  Video";
        txtModeNote.Text = setup
            ? "Move to iOS ile ilk kurulum sirasinda WhatsApp dahil aktarilir."
            : "Kurulu iPhone'a iCloud/Apple esitleme ile aktarim yapilir. WhatsApp gecmisi icin iPhone sifirlanmalidir.";
        btnStartTransfer.Content = setup ? "Tam Aktarimi Baslat" : "Sinirli Aktarim Adimlari";
        chkSamePhoneNumber.IsEnabled = false;

        if (!setup)
        {
            // In limited mode the checkbox is also cleared, not only disabled.
            chkSamePhoneNumber.IsChecked = false;
        }
    }

    /// <summary>
    /// Runs a standalone preflight and shows its checks, device summary and inventory counts; Start
    /// and backup are enabled only when the result allows continuing.
    /// </summary>
    private async void BtnRunPreflight_Click(object sender, RoutedEventArgs e)
    {
        _preflightCancellation?.Cancel();
        _preflightCancellation?.Dispose();
        // The 35-second timeout covers the whole preflight; when it expires the
        // OperationCanceledException branch reports a timeout.
        _preflightCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(35));

        btnRunPreflight.IsEnabled = false;
        btnStartTransfer.IsEnabled = false;
        btnPrepareBackup.IsEnabled = false;
        btnVerifyTransfer.IsEnabled = false;
        txtTransferStatus.Text = "Kaynak ve hedef Android baglantilari kontrol ediliyor...";
        gridChecks.ItemsSource = null;
        // Polling is paused so the combo boxes cannot change while the serials read below are
        // being checked.
        _deviceTimer.Stop();

        try
        {
            // A missing selection is passed as an empty serial and not as null.
            var sourceDevice = (cmbSourceAndroid.SelectedItem as DetectedAndroidTransferDevice)?.Serial ?? string.Empty;
            var targetDevice = (cmbTargetAndroid.SelectedItem as DetectedAndroidTransferDevice)?.Serial ?? string.Empty;
            var result = await _preflightService.RunAsync(
                rbSetupIphone.IsChecked == true,
                true,
                rbTargetAndroid.IsChecked == true,
                sourceDevice,
                targetDevice,
                BuildSelectionOptions(),
                _preflightCancellation.Token).ConfigureAwait(true);

            gridChecks.ItemsSource = result.Checks;
            _lastPreflight = result;
            txtDeviceSummary.Text = result.IsAndroidTarget
                ? $"Kaynak: {result.AndroidModel}   |   Hedef: {result.TargetAndroidModel}"
                : $"Android: {result.AndroidModel}   |   iPhone: {result.IphoneModel}";
            // Three lines: media and contact counts, then file and app counts, then the estimated
            // size formatted by the preparation service.
            txtInventorySummary.Text =
                $"Rehber {result.ContactCount}  |  Fotograf {result.PhotoCount}  |  Video {result.VideoCount}  |  WhatsApp medya {result.WhatsAppMediaCount}\n" +
                $"Download {result.DownloadFileCount}  |  Belge {result.DocumentFileCount}  |  Muzik {result.MusicFileCount}  |  User app {result.UserAppCount}\n" +
                $"Tahmini veri: {AndroidToIphonePreparationService.FormatBytes(result.EstimatedBytes)}";
            txtTransferStatus.Text = result.Summary;
            txtTransferStatus.Foreground = result.CanContinue
                ? System.Windows.Media.Brushes.LightGreen
                : System.Windows.Media.Brushes.Gold;
            // On timeout or error these stay disabled from the start of the handler, so a failed
            // check never enables backup.
            btnStartTransfer.IsEnabled = result.CanContinue;
            btnPrepareBackup.IsEnabled = result.CanContinue;
        }
        catch (OperationCanceledException)
        {
            txtTransferStatus.Text = "Baglanti kontrolu zaman asimina ugradi. Kablolari ve cihaz izinlerini kontrol edin.";
        }
        catch (Exception ex)
        {
            txtTransferStatus.Text = $"Baglanti kontrolu tamamlanamadi: {ex.Message}";
        }
        finally
        {
            btnRunPreflight.IsEnabled = true;
            // Polling restarts only if the view is still loaded, so a preflight ending after
            // unload does not revive the timer.
            if (IsLoaded) _deviceTimer.Start();
        }
    }

    /// <summary>
    /// Copies Android data into a folder the user picks, using the stored preflight, and records
    /// the backup folder on success.
    /// </summary>
    private async void BtnPrepareBackup_Click(object sender, RoutedEventArgs e)
    {
        if (_lastPreflight == null || !_lastPreflight.CanContinue) return;

        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Android guvenlik kopyasinin kaydedilecegi klasoru secin",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        // Cancelling the folder dialog leaves every button and the log as they were.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        SetOperationState(true);
        _operationCancellation = new CancellationTokenSource();
        _transferLog.Clear();
        gridChecks.ItemsSource = _transferLog;
        AddTransferLog("Basladi", "Aktarim islemi baslatildi.", TransferCheckState.Ready);
        // Progress<T> posts its callback to the context it was created in, here the UI thread, so
        // the service can report from any thread and the status text and log still update safely.
        var progress = new Progress<string>(message =>
        {
            txtTransferStatus.Text = message;
            AddTransferLog("Islem", message, TransferCheckState.Ready);
        });

        try
        {
            var result = await _preparationService.PrepareAsync(
                dialog.SelectedPath,
                _lastPreflight,
                progress,
                _operationCancellation.Token).ConfigureAwait(true);
            txtTransferStatus.Text = result.Message;
            if (result.Success)
            {
                // Recording the folder here means the finally block's SetOperationState(false)
                // enables Verify.
                _lastBackupFolder = result.BackupFolder;
                btnStartTransfer.IsEnabled = true;
            }
        }
        catch (OperationCanceledException)
        {
            txtTransferStatus.Text = "Guvenlik kopyasi kullanici tarafindan durduruldu. Eksik klasor aktarim icin kullanilmaz.";
        }
        catch (Exception ex)
        {
            txtTransferStatus.Text = $"Guvenlik kopyasi tamamlanamadi: {ex.Message}";
        }
        finally
        {
            SetOperationState(false);
        }
    }

    /// <summary>
    /// Runs a fresh preflight with the operation's token and, if it passes, transfers the selected
    /// data to the target Android, logging each stage in the grid.
    /// </summary>
    private async void BtnStartTransfer_Click(object sender, RoutedEventArgs e)
    {
        // Stopped before SetOperationState so no detection tick can swap the selected devices
        // before their serials are read.
        _deviceTimer.Stop();
        SetOperationState(true);
        _operationCancellation = new CancellationTokenSource();
        _transferLog.Clear();
        gridChecks.ItemsSource = _transferLog;
        AddTransferLog("Basladi", "Aktarim islemi baslatildi.", TransferCheckState.Ready);
        var progress = new Progress<string>(message =>
        {
            txtTransferStatus.Text = message;
            AddTransferLog("Islem", message, TransferCheckState.Ready);
        });

        try
        {
            if (rbTargetAndroid.IsChecked != true)
            {
                // This user-requested shortcut is deliberately limited to its
                // supported mode. No other page or legacy function is called.
                txtTransferStatus.Text = "Bu merkez sadece Android'den Android'e aktarim icin kullanilir.";
                txtTransferStatus.Foreground = System.Windows.Media.Brushes.Gold;
                // The early return still goes through finally, so the buttons are restored and
                // polling restarts.
                return;
            }

            txtTransferStatus.Text = "Aktarim baslatildi. Baglanti, depolama ve veri envanteri otomatik kontrol ediliyor...";
            txtTransferStatus.Foreground = System.Windows.Media.Brushes.White;
            AddTransferLog("Kontrol", txtTransferStatus.Text, TransferCheckState.Ready);

            string sourceDevice = (cmbSourceAndroid.SelectedItem as DetectedAndroidTransferDevice)?.Serial ?? string.Empty;
            string targetDevice = (cmbTargetAndroid.SelectedItem as DetectedAndroidTransferDevice)?.Serial ?? string.Empty;
            // Using the operation token means the Stop button can also cancel this preflight, not
            // just the transfer.
            var preflight = await _preflightService.RunAsync(
                rbSetupIphone.IsChecked == true,
                true,
                isAndroidTarget: true,
                sourceSerial: sourceDevice,
                targetSerial: targetDevice,
                selection: BuildSelectionOptions(),
                cancellationToken: _operationCancellation.Token).ConfigureAwait(true);
            _lastPreflight = preflight;
            // Preflight checks are appended after the start entries so the log shows the checks in
            // order before any transfer rows.
            foreach (var check in preflight.Checks)
            {
                _transferLog.Add(check);
            }

            txtDeviceSummary.Text = $"Kaynak: {preflight.AndroidModel}   |   Hedef: {preflight.TargetAndroidModel}";
            txtInventorySummary.Text =
                $"Rehber {preflight.ContactCount}  |  Fotograf {preflight.PhotoCount}  |  Video {preflight.VideoCount}  |  WhatsApp medya {preflight.WhatsAppMediaCount}\n" +
                $"Download {preflight.DownloadFileCount}  |  Belge {preflight.DocumentFileCount}  |  Muzik {preflight.MusicFileCount}  |  User app {preflight.UserAppCount}\n" +
                $"Tahmini veri: {AndroidToIphonePreparationService.FormatBytes(preflight.EstimatedBytes)}";
            // A blocked preflight ends the handler with the checks already in the log; the
            // preparation service is not called.
            if (!preflight.CanContinue)
            {
                txtTransferStatus.Text = "Aktarim baslatilamadi. Sag taraftaki engel satirlarini kontrol edin.";
                txtTransferStatus.Foreground = System.Windows.Media.Brushes.Gold;
                AddTransferLog("Engel", txtTransferStatus.Text, TransferCheckState.Blocked);
                return;
            }

            txtTransferStatus.Text = "Kontroller tamam. Secilen veriler otomatik aktariliyor...";
            AddTransferLog("Aktarim", txtTransferStatus.Text, TransferCheckState.Ready);
            // Transfer data is staged under %LocalAppData%\SelriZa\PhoneTransfers.
            // CreateDirectory does nothing when the folder already exists.
            string cacheRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelriZa", "PhoneTransfers");
            // Staging root for the transfer data passed to the preparation service.
            Directory.CreateDirectory(cacheRoot);

            var result = await _preparationService.TransferAndroidToAndroidAsync(
                cacheRoot,
                preflight,
                progress,
                _operationCancellation.Token).ConfigureAwait(true);

            txtTransferStatus.Text = result.Message;
            txtTransferStatus.Foreground = result.Success
                ? System.Windows.Media.Brushes.LightGreen
                : System.Windows.Media.Brushes.Gold;
            AddTransferLog(result.Success ? "Tamamlandi" : "Uyari", result.Message,
                result.Success ? TransferCheckState.Ready : TransferCheckState.Warning);
            if (result.Success)
            {
                // Shows found against transferred counts, e.g. 120/150 contacts means 120 of the
                // 150 contacts found by preflight were restored; the row becomes a warning if any
                // app install failed.
                AddTransferLog("Bulunan/Aktarilan",
                    $"Rehber {result.RestoredContacts}/{preflight.ContactCount} | App {result.InstalledApps}/{preflight.UserAppCount} | Hazirlanan {AndroidToIphonePreparationService.FormatBytes(result.PreparedBytes)} | Hedefe yazilan {AndroidToIphonePreparationService.FormatBytes(result.PushedBytes)}",
                    result.FailedApps > 0 ? TransferCheckState.Warning : TransferCheckState.Ready);
            }
            // Set before finally runs, so SetOperationState(false) sees it and enables Verify.
            if (result.Success) _lastBackupFolder = result.BackupFolder;
        }
        catch (OperationCanceledException)
        {
            txtTransferStatus.Text = "Android aktarimi kullanici tarafindan durduruldu.";
            txtTransferStatus.Foreground = System.Windows.Media.Brushes.Gold;
        }
        catch (Exception ex)
        {
            txtTransferStatus.Text = $"Android aktarimi tamamlanamadi: {ex.Message}";
            txtTransferStatus.Foreground = System.Windows.Media.Brushes.Gold;
        }
        finally
        {
            SetOperationState(false);
        }
    }

    /// <summary>
    /// Asks the user three yes/no questions about the target phone and saves their answers as a
    /// report in the last backup folder.
    /// </summary>
    private async void BtnVerifyTransfer_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no backup or transfer has succeeded yet, or when that folder has since
        // been removed.
        if (string.IsNullOrWhiteSpace(_lastBackupFolder) || !Directory.Exists(_lastBackupFolder)) return;

        var owner = Window.GetWindow(this);
        bool contacts = MessageBox.Show(owner, "Hedef Android rehberinde kisiler gorunuyor mu?", "Rehber Dogrulama",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        bool media = MessageBox.Show(owner, "Hedef Android galerisinde aktarilan fotograf ve videolar gorunuyor mu?", "Medya Dogrulama",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        bool whatsApp = MessageBox.Show(owner, "Hedef Android'de WhatsApp medya klasoru veya secilen dosya klasorleri kopyalandi mi?", "Dosya Dogrulama",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        // Uses CancellationToken.None, so the Stop button cannot interrupt saving the report.
        string report = await _preparationService.SaveVerificationReportAsync(
            _lastBackupFolder, contacts, media, whatsApp, CancellationToken.None).ConfigureAwait(true);
        // Only the contacts and media answers decide the status wording; the third answer is
        // recorded in the report only.
        txtTransferStatus.Text = contacts && media
            ? $"Aktarim dogrulandi. Rapor: {report}"
            : $"Aktarimda eksik kontrol var. Rapor: {report}";
    }

    private void BtnCancelOperation_Click(object sender, RoutedEventArgs e)
    {
        // Cancellation is signalled through the token the running service and preflight observe;
        // the handlers' finally blocks restore the UI.
        _operationCancellation?.Cancel();
    }

    /// <summary>
    /// Backup is always disabled here, both when starting and when finishing. Verify is enabled on
    /// finishing when a backup folder is recorded. Stop is visible only while running. Detection
    /// restarts only while the view is loaded.
    /// </summary>
    private void SetOperationState(bool running)
    {
        btnRunPreflight.IsEnabled = !running;
        btnPrepareBackup.IsEnabled = false;
        btnStartTransfer.IsEnabled = !running;
        btnVerifyTransfer.IsEnabled = !running && !string.IsNullOrWhiteSpace(_lastBackupFolder);
        btnCancelOperation.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (running) _deviceTimer.Stop();
        else if (IsLoaded) _deviceTimer.Start();
    }

    /// <summary>
    /// Adds a timestamped row to the live log and scrolls the grid to the newest row.
    /// </summary>
    private void AddTransferLog(string name, string detail, TransferCheckState state)
    {
        // Blank messages, including empty progress reports, add no row.
        if (string.IsNullOrWhiteSpace(detail)) return;
        _transferLog.Add(new TransferPreflightCheck
        {
            Name = $"{DateTime.Now:HH:mm:ss} {name}",
            Detail = detail,
            State = state
        });
        // The count check avoids indexing an empty grid when the log is not the current
        // ItemsSource.
        if (gridChecks.Items.Count > 0) gridChecks.ScrollIntoView(gridChecks.Items[gridChecks.Items.Count - 1]);
    }

    /// <summary>
    /// Reads the data-type checkboxes; an unset (null) checkbox counts as not selected.
    /// </summary>
    private TransferSelectionOptions BuildSelectionOptions()
    {
        return new TransferSelectionOptions
        {
            Contacts = chkTransferContacts.IsChecked == true,
            Photos = chkTransferPhotos.IsChecked == true,
            Videos = chkTransferVideos.IsChecked == true,
            WhatsAppMedia = chkTransferWhatsApp.IsChecked == true,
            Downloads = chkTransferDownloads.IsChecked == true,
            Documents = chkTransferDocuments.IsChecked == true,
            Music = chkTransferMusic.IsChecked == true,
            UserApps = chkTransferUserApps.IsChecked == true,
        };
    }
}
