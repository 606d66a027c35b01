/*
 * Renders the activity log as a FlowDocument of styled paragraphs, checks whether the Apple
 * Devices app is installed before Apple work, and runs the scan-then-copy flow for media backups.
 * Log always passes timestamped lines to EnqueueLogLine, and AppendLogLine does the same when it
 * is called off the UI thread. On the UI thread, AppendLogLineCore builds each paragraph directly
 * and trims the document to MaxVisibleLogBlocks. The Apple checks share _appleDevicesAvailable,
 * which CheckAppleDevicesOnStartup and EnsureAppleDevicesReady refresh and
 * UpdateAppleDevicesWarning reads to show or hide the warning panel. A backup click resolves the
 * device and target folder, then StartMediaBackupAsync owns _backupCancelToken and the running
 * state for the whole scan and copy.
 */
using SelriZa.Core.Models;
using Microsoft.Win32;
using SelriZa.Android.Services;
using SelriZa.Apple.Services;
using SelriZa.Backup.Services;
using SelriZa.Device.Services;
using SelriZa.Core.Enums;
using SelriZa.PanicArchive;
using SelriZa.UI.Views.License;
using SelriZa.UI.Updates;
using System.Collections.Concurrent;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelriZa.Device;
using SelriZa.UI.Views.Samsung;
using SelriZa.UI.Views.Xiaomi;
using SelriZa.UI.Views.Mtk;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaPoint = System.Windows.Point;
using MediaPointCollection = System.Windows.Media.PointCollection;
using WpfIoPath = System.IO.Path;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfColor = System.Windows.Media.Color;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace SelriZa.UI;

public partial class MainWindow : Window
{
    private bool _appleDevicesAvailable;
    private bool _isLogFlushScheduled;
    private const int MaxLogLinesPerFlush = 24;
    private const int MaxVisibleLogBlocks = 350;
    private readonly AndroidContactService _androidContactService = new();
    private RestoreService? _restoreService;
    private CancellationTokenSource? _backupCancelToken;
    private CancellationTokenSource? _restoreCancelTokenSource;
    private DeviceInfo? _currentDevice;
    private DeviceInfo? _virusResultDevice;
    private bool _isRefreshingDeviceList;
    private CancellationTokenSource? _deviceMonitorCancellation;
    private CancellationTokenSource? _deviceOverviewCancellation;
    private AppUpdateManifest? _latestUpdateManifest;
    private bool _isUpdateAvailable;
    private bool _updateCheckStarted;
    private bool _mandatoryUpdateInProgress;
    private bool _mandatoryUpdatePromptShown;
    private bool _isWifiAdbOperationRunning;
    private bool _isOperationRunning;
    private bool _isDeviceRefreshRunning;
    private bool _hasLicensedAccess;
    private bool _startupInfoShown;
    private bool _unlockedServicesStarted;
    private bool _activationSucceededDuringStartup;
    private string? _lastValidationFailureCode;
    private string? _lastValidationFailureMessage;
    private Window? _embeddedModuleWindow;
    private SamsungFirmwareFlashWindow? _samsungFirmwareFlashWindow;
    private XiaomiFastbootFlashWindow? _xiaomiFastbootFlashWindow;
    private Visibility _statusPanelVisibilityBeforeEmbedded = Visibility.Collapsed;
    private const string EcosystemWhatsAppPhone = "900000000000";
    private const string DiagnosticApkFileName = "SelriZaDiagnostic.apk";

    private void Log(string message)
    {
        // The bracketed HH:mm:ss prefix has the exact 10-character shape that AppendLogLineCore
        // looks for when it splits off the badge text. For example, "[12:05:09] Ready" becomes
        // timestamp "12:05:09" and body "Ready".
        EnqueueLogLine($"[{DateTime.Now:HH:mm:ss}] {message}");
    }

    private void AppendLogLine(string line)
    {
        // Off the UI thread the line must not touch txtLog, so it goes to EnqueueLogLine instead
        // of being rendered here.
        if (!Dispatcher.CheckAccess())
        {
            EnqueueLogLine(line);
            return;
        }

        AppendLogLineCore(line);
    }

    private void AppendLogLineCore(string line)
    {
        // Blank or whitespace-only lines are dropped, so AppendRawLog splitting "a\n\nb" adds only
        // two paragraphs.
        if (string.IsNullOrWhiteSpace(line))
            return;

        // Creates the document on first use so the Blocks calls below always have a target.
        txtLog.Document ??= new FlowDocument();
        var timestamp = string.Empty;
        var body = line;
        // The test needs '[' at index 0 and ']' at index 9, which matches Log's "[HH:mm:ss] "
        // format. Any other line keeps its whole text as the body, and the badge falls back to the
        // current time.
        if (!string.IsNullOrWhiteSpace(line) && line.Length > 10 && line[0] == '[' && line[9] == ']')
        {
            timestamp = line.Substring(1, 8);
            body = line.Substring(10).TrimStart();
        }

        // Both checks get the full line. The result check strips the prefix itself, while the
        // colour search matches keywords anywhere, including inside the timestamp part.
        var isResultLine = ShouldHighlightResultLine(line);
        var statusBrush = ResolveActivityStatusBrush(line);
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 3),
            Padding = new Thickness(7, 3, 7, 3),
            Background = MediaBrush("#071523"),
            LineHeight = 16
        };

        var badge = new Border
        {
            Background = MediaBrush("#0F1B2E"),
            BorderBrush = MediaBrush("#243047"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 1, 7, 2),
            Margin = new Thickness(0, 0, 7, -2),
            Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(timestamp) ? DateTime.Now.ToString("HH:mm:ss") : timestamp,
                Foreground = MediaBrush("#8EA2BC"),
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold
            }
        };
        paragraph.Inlines.Add(new InlineUIContainer(badge));
        // The dot takes its colour from ResolveActivityStatusBrush, so a line containing "failed"
        // gets a red dot while its body text stays the normal grey.
        paragraph.Inlines.Add(new InlineUIContainer(new System.Windows.Shapes.Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = statusBrush,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        }));
        // Result headings such as "==== SONUC ====" are drawn in bold red; every other body uses
        // the normal grey at normal weight.
        paragraph.Inlines.Add(new Run(body)
        {
            Foreground = isResultLine ? MediaBrushes.Red : MediaBrush("#B7C4D7"),
            FontSize = 11.5,
            FontWeight = isResultLine ? FontWeights.Bold : FontWeights.Normal
        });

        txtLog.Document.Blocks.Add(paragraph);

        // Removes the oldest paragraphs first once the count passes 350, so adding the 351st line
        // drops the first one and the document stays capped during long operations.
        while (txtLog.Document.Blocks.Count > MaxVisibleLogBlocks)
            txtLog.Document.Blocks.Remove(txtLog.Document.Blocks.FirstBlock);

        txtLog.ScrollToEnd();
    }


    private MediaBrush ResolveActivityStatusBrush(string line)
    {
        // The checks run in the order error, warning, success, so a line containing both "error"
        // and "success" is red. Matching is by case-insensitive substring, so "errors" or "hatalı"
        // also count.
        if (line.IndexOf("hata", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
            return MediaBrushes.Red;
        if (line.IndexOf("uyarı", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("warning", StringComparison.OrdinalIgnoreCase) >= 0)
            return MediaBrush("#F59E0B");
        if (line.IndexOf("tamam", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("success", StringComparison.OrdinalIgnoreCase) >= 0 ||
            line.IndexOf("başar", StringComparison.OrdinalIgnoreCase) >= 0)
            return MediaBrush("#22C55E");
        // Lines that match no keyword get the default blue dot.
        return MediaBrush("#38BDF8");
    }

    /// <summary>
    /// Parses a hex string such as "#071523" into a new brush on every call. Nothing is cached, so
    /// each paragraph gets its own brush instances.
    /// </summary>
    private static MediaBrush MediaBrush(string color) => new System.Windows.Media.SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString(color));

    private void AppendRawLog(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        // CRLF is turned into LF before splitting, so Windows-style output leaves no trailing '\r'
        // on each line. Each piece then goes through AppendLogLine, so thread handling and
        // blank-line dropping apply per line.
        var parts = text.Replace("\r\n", "\n").Split('\n');
        foreach (var part in parts)
            AppendLogLine(part);
    }

    private void SetRawLogText(string text)
    {
        // Unlike AppendLogLine, this method marshals itself onto the UI thread with BeginInvoke
        // and calls itself again. When called from a worker, the replacement happens
        // asynchronously.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => SetRawLogText(text)));
            return;
        }

        txtLog.Document ??= new FlowDocument();
        // Replaces every existing paragraph with one monospace block, and null text becomes an
        // empty run. This path has no badge and no status dot, and it does not apply the block
        // limit.
        txtLog.Document.Blocks.Clear();
        var paragraph = new Paragraph(new Run(text ?? string.Empty))
        {
            Margin = new Thickness(0),
            Padding = new Thickness(10),
            Background = MediaBrush("#071523"),
            Foreground = MediaBrush("#B7C4D7"),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11.5,
            LineHeight = 17
        };
        txtLog.Document.Blocks.Add(paragraph);
        txtLog.ScrollToEnd();
    }
    private void ClearLog()
    {
        // The null-conditional makes clearing before any document exists do nothing.
        txtLog.Document?.Blocks.Clear();
    }

    private static bool ShouldHighlightResultLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;

        // Stripping the prefix lets both raw lines and Log's timestamped lines match. The
        // comparisons are ordinal and exact, so "==== sonuc ====" is not highlighted.
        var normalized = StripLogPrefix(line).Trim();
        return normalized == "==== SONUC ====" ||
               normalized == "== Genel Sonuc ==" ||
               normalized.StartsWith("Genel Durum:", StringComparison.Ordinal) ||
               normalized.StartsWith("Skor:", StringComparison.Ordinal);
    }

    private static string StripLogPrefix(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return string.Empty;

        var trimmed = line.TrimStart();
        // Only the first ']' ends the prefix. When there is no ']' or nothing follows it, the
        // trimmed line is returned unchanged, so "[12:00:00]" on its own stays as it is.
        if (!trimmed.StartsWith("[", StringComparison.Ordinal))
            return trimmed;

        var closeIndex = trimmed.IndexOf(']');
        if (closeIndex < 0 || closeIndex + 1 >= trimmed.Length)
            return trimmed;

        return trimmed.Substring(closeIndex + 1).TrimStart();
    }

    private void txtLog_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    private void BtnClearLog_Click(object sender, RoutedEventArgs e)
    {
        ClearLog();
        txtProgressStatus.Text = "Gunluk temizlendi";
    }

    private void BtnExportLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new WpfSaveFileDialog
            {
                Title = "Islem gunlugunu disa aktar",
                Filter = "Metin Dosyasi (*.txt)|*.txt|Tum Dosyalar (*.*)|*.*",
                FileName = $"selriza-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt"
            };

            // Returns quietly when the user cancels the dialog.
            if (dialog.ShowDialog(this) != true)
                return;

            // Exports the plain text of whatever the log currently holds, which is at most the
            // last 350 paragraphs after trimming, or the single block written by SetRawLogText.
            var range = new System.Windows.Documents.TextRange(txtLog.Document.ContentStart, txtLog.Document.ContentEnd);
            File.WriteAllText(dialog.FileName, range.Text);
            txtProgressStatus.Text = "Gunluk disa aktarildi";
            // The saved path is shown in txtRestoreCurrentFile as well as the status line.
            txtRestoreCurrentFile.Text = dialog.FileName;
        }
        catch (Exception ex)
        {
            // A failure from the dialog or the file write is shown as a warning and does not
            // escape the click handler.
            System.Windows.MessageBox.Show(this, ex.Message, "Gunluk disa aktar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CheckAppleDevicesOnStartup()
    {
        _appleDevicesAvailable = AppleMediaRestoreService.IsAppleDevicesInstalled();
        if (_appleDevicesAvailable)
            Log("Apple Devices bulundu.");
        else
            Log("Apple Devices bulunamadi.");

        // Passing null hides the warning panel, because no device is selected yet at startup.
        UpdateAppleDevicesWarning(null);
    }

    private bool EnsureAppleDevicesReady(DeviceInfo? device, bool showMessage)
    {
        // A null or non-Apple device needs nothing, so the method returns true and only hides the
        // warning.
        if (!IsAppleDevice(device))
        {
            UpdateAppleDevicesWarning(device);
            return true;
        }

        // Re-checks the installation on every call instead of trusting the startup value, so an
        // install made while the app is running is picked up on the next Apple action.
        _appleDevicesAvailable = AppleMediaRestoreService.IsAppleDevicesInstalled();
        UpdateAppleDevicesWarning(device);

        if (_appleDevicesAvailable)
        {
            Log("Apple Devices bulundu.");
            return true;
        }

        Log("Apple Devices bulunamadi.");

        // With showMessage false, callers can check silently; the result is false either way when
        // the app is missing.
        if (showMessage)
        {
            var result = System.Windows.MessageBox.Show(this,
                "Apple cihaz islemleri icin Apple Devices gerekli.\nMicrosoft Store sayfasi acilsin mi?",
                "Apple Devices Gerekli",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
                OpenAppleDevicesStore();
        }

        return false;
    }

    private void UpdateAppleDevicesWarning(DeviceInfo? device)
    {
        // The panel appears only when the device is Apple and the app is missing; every other case
        // collapses it and clears the text.
        if (!IsAppleDevice(device))
        {
            appleDevicesWarningPanel.Visibility = Visibility.Collapsed;
            txtAppleDevicesWarning.Text = string.Empty;
            return;
        }

        if (_appleDevicesAvailable)
        {
            appleDevicesWarningPanel.Visibility = Visibility.Collapsed;
            txtAppleDevicesWarning.Text = string.Empty;
            return;
        }

        txtAppleDevicesWarning.Text = "Apple Devices bulunamadi. Apple islemleri icin Microsoft Store uzerinden kurulum yapin.";
        appleDevicesWarningPanel.Visibility = Visibility.Visible;
    }

    private static bool IsAppleDevice(DeviceInfo? device)
    {
        if (device == null)
            return false;

        // The platform value decides first; only a non-Apple platform falls through to the name
        // checks below.
        if (device.Platform == DevicePlatform.Apple)
            return true;

        return ContainsAppleMarker(device.Manufacturer) ||
               ContainsAppleMarker(device.Model) ||
               ContainsAppleMarker(device.DeviceName) ||
               ContainsAppleMarker(device.SelectionLabel);
    }

    private static bool ContainsAppleMarker(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Matching is by substring after lowercasing, so any field that contains "ios" inside a
        // longer word, such as "studios", also counts as Apple.
        var normalized = value.Trim().ToLowerInvariant();
        return normalized.Contains("apple") ||
               normalized.Contains("iphone") ||
               normalized.Contains("ipad") ||
               normalized.Contains("ipod") ||
               normalized.Contains("ios");
    }

    private void BtnInstallAppleDevices_Click(object sender, RoutedEventArgs e)
    {
        // Opens the Store only when RequireLicensedAccess returns true.
        if (!RequireLicensedAccess("Apple Devices kurulumu"))
            return;

        OpenAppleDevicesStore();
    }

    private void OpenAppleDevicesStore()
    {
        // On failure, the error is logged and the Store product link appears in the message box so
        // it can be opened by hand.
        if (AppleMediaRestoreService.TryOpenStore(out var error))
        {
            Log("Apple Devices Microsoft Store sayfasi acildi.");
            return;
        }

        Log("Apple Devices Store sayfasi acilamadi: " + error);
        System.Windows.MessageBox.Show(this,
            "Microsoft Store acilamadi.\nBaglanti: ms-windows-store://pdp/?productid=9NP83LWLPZ9K",
            "Apple Devices",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void UpdateMediaScanProgress(MediaScanProgress progress)
    {
        // Scan callbacks arrive from the worker started in StartMediaBackupAsync, so UI updates
        // are posted through BeginInvoke. The bar stays indeterminate because only folder and file
        // counts are reported, and the current path is shortened to 42 characters.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            progressMain.IsIndeterminate = true;
            txtProgressStatus.Text =
                $"{progress.OperationName} taranıyor... Klasör: {progress.ScannedFolders}, " +
                $"Bulunan: {progress.FoundFiles}, Yol: {ShortenStatusText(progress.CurrentPath, 42)}";
        }));
    }

    private async Task StartMediaBackupAsync(
        string title,
        string foundLabel,
        string targetFolder,
        Func<CancellationToken, List<FileItemInfo>> scanFunc,
        bool useSingleTransferChannel = false)
    {
        try
        {
            // Disposes any earlier source before creating a new one, so each run gets its own
            // token; the finally block disposes and clears it again.
            _backupCancelToken?.Dispose();
            _backupCancelToken = new CancellationTokenSource();
            SetOperationRunningState(true);

            progressMain.IsIndeterminate = true;
            progressMain.Value = 0;
            txtProgressStatus.Text = $"{title} taraması başlatıldı...";
            Log($"{title} taraması başlatıldı...");

            var token = _backupCancelToken.Token;
            // Runs the scan on the thread pool. If the token is already cancelled, Task.Run throws
            // OperationCanceledException, which the first catch handles.
            var files = await Task.Run(() => scanFunc(token), token);

            // A scan may return early instead of throwing when cancelled, so cancellation is
            // checked again before its result is used.
            if (token.IsCancellationRequested)
            {
                progressMain.IsIndeterminate = false;
                progressMain.Value = 0;
                txtProgressStatus.Text = $"{title} taraması durduruldu.";
                Log($"{title} taraması kullanıcı tarafından durduruldu.");
                return;
            }

            progressMain.IsIndeterminate = false;
            Log($"Bulunan {foundLabel}: {files.Count}");

            // An empty result ends the run without creating a copy step.
            if (files.Count == 0)
            {
                progressMain.Value = 0;
                txtProgressStatus.Text = $"{title} için dosya bulunamadı.";
                Log($"{title} için dosya bulunamadı.");
                return;
            }

            // RunBackupAsync receives the same token, so one cancel covers both the scan and the
            // copy.
            await RunBackupAsync(files, targetFolder, title, token, useSingleTransferChannel);
        }
        catch (OperationCanceledException)
        {
            // Reached when either Task.Run or RunBackupAsync throws on cancellation; the progress
            // bar is reset just as on the early-return paths.
            progressMain.IsIndeterminate = false;
            progressMain.Value = 0;
            txtProgressStatus.Text = $"{title} işlemi durduruldu.";
            Log($"{title} işlemi kullanıcı tarafından durduruldu.");
        }
        catch (Exception ex)
        {
            progressMain.IsIndeterminate = false;
            progressMain.Value = 0;
            txtProgressStatus.Text = $"{title} işlemi hata verdi.";
            Log($"{title} yedekleme hatası: {ex.Message}");
        }
        finally
        {
            // The finally block runs on every path, including the early returns, so the token is
            // always released and the running state always reset.
            _backupCancelToken?.Dispose();
            _backupCancelToken = null;
            SetOperationRunningState(false);
        }
    }
    private async void BtnBackupPhotos_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null return means no usable device, and the click ends without starting a scan.
            var selectedDevice = RequireSelectedDevice("Fotoğraf yedekleme", true, false);
            if (selectedDevice == null)
                return;

            Log("Fotoğraf taraması başlatıldı...");

            // Photos go into a "Photos" subfolder of the per-device folder that _backupPathService
            // builds under _backupFolderPath.
            var photosFolder = System.IO.Path.Combine(_backupPathService.CreateDeviceBackupFolder(_backupFolderPath, selectedDevice), "Photos");

            await StartMediaBackupAsync(
                "Fotoğraf",
                "fotoğraf",
                photosFolder,
                token => selectedDevice.Platform == DevicePlatform.Apple
                    ? _appleMediaService.GetPhotoFiles(
                        selectedDevice,
                        progress => UpdateMediaScanProgress(progress),
                        token)
                    : _androidMediaService.GetPhotoFiles(
                        selectedDevice,
                        progress => UpdateMediaScanProgress(progress),
                        token),
                selectedDevice.Platform == DevicePlatform.Apple);
        }
        catch (Exception ex)
        {
            // An exception from the device check or the folder path step is logged here, because
            // this async void handler has no caller to rethrow to. StartMediaBackupAsync handles
            // its own errors.
            Log("Fotoğraf yedekleme hatası: " + ex.Message);
        }
    }
}
