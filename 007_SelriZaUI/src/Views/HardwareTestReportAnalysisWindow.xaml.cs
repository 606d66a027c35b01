/*
 * Loads a hardware-test log from a file picker, drag and drop, the newest saved log or a device
 * transfer, checks and decodes it, builds a report from it, and fills this window's tiles, grids
 * and text boxes from that report. The last applied report is kept in _currentReport and is the
 * input for export, history saving and rebuilding after a settings change. _latestTransferSummary
 * caches the newest transfer telemetry. It is refreshed on load and around every transfer. File
 * reading, report building, transfers and history saving run through Task.Run while SetBusy
 * disables the window, and each finally block enables it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SelriZa.Android.Models;
using SelriZa.Android.Services;

namespace SelriZa.UI.Views;

/// <summary>
/// Donanım test PC raporunu tam ekran analiz penceresi.
/// </summary>
public partial class HardwareTestReportAnalysisWindow : Window
{
    private readonly HardwareTestReportBuilder _reportBuilder = new();
    private readonly HardwareTestReportExportService _exportService = new();
    private readonly HardwareTestTransferTelemetryReader _telemetryReader = new();
    private readonly HardwareTestManualLogCollectorService _manualLogCollector = new(null);
    private readonly HardwareTestReportHistoryService _historyService = new();
    /// <summary>
    /// Null until the first successful ApplyReport. Export, history saving and settings rebuild all
    /// check it and stop with a status message while it is null.
    /// </summary>
    private HardwareTestReport? _currentReport;
    /// <summary>
    /// Export, retry and history saving use this cache when it is set. Otherwise they read the
    /// telemetry again.
    /// </summary>
    private HardwareTestTransferSummary? _latestTransferSummary;
    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes. The status text in LoadLogFileAsync quotes this limit
    /// as 20 MB.
    /// </summary>
    private const long MaxLogFileSizeBytes = 20 * 1024 * 1024;

    public HardwareTestReportAnalysisWindow()
    {
        InitializeComponent();
        // Both lists are filled once the window has loaded, not in the constructor. Later
        // refreshes come from button clicks, transfers and filter changes.
        Loaded += (_, _) =>
        {
            RefreshTransferSummary();
            RefreshReportHistory();
        };
    }

    private async void BtnOpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Donanım test logları (*.txt;*.log)|*.txt;*.log|Tüm dosyalar (*.*)|*.*",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool. Only an explicit true, meaning the user confirmed a
        // file, leads to a load.
        if (ShowDialogSafe(dialog) == true)
            await LoadLogFileAsync(dialog.FileName);
    }

    /// <summary>
    /// Window.GetWindow finds the window hosting this one. If there is one, it becomes the dialog's
    /// owner. If WPF rejects that owner with InvalidOperationException, the dialog is shown again
    /// with no owner.
    /// </summary>
    private bool? ShowDialogSafe(CommonDialog dialog)
    {
        try
        {
            var owner = Window.GetWindow(this);

            return owner != null
                ? dialog.ShowDialog(owner)
                : dialog.ShowDialog();
        }
        catch (InvalidOperationException)
        {
            // WPF, bu pencere gercekten acik degilken Owner atanamadigini bildirir.
            return dialog.ShowDialog();
        }
    }

    private async void BtnOpenLatest_Click(object sender, RoutedEventArgs e)
    {
        // The telemetry reader's path is tried first, then the mirror's latest saved log. The
        // result is still checked here, so a stale path gives a status message instead of a failed
        // load.
        var path = _telemetryReader.FindLatestLogPath()
            ?? HardwareTestPcLogMirror.FindLatestSavedLog();

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            SetStatus("Henüz kaydedilmiş donanım test logu bulunamadı.");
            return;
        }

        await LoadLogFileAsync(path);
    }

    private void BtnExportTxt_Click(object sender, RoutedEventArgs e)
    {
        ExportCurrent("txt");
    }

    private async void BtnPullDeviceLog_Click(object sender, RoutedEventArgs e)
    {
        // RunTransferActionAsync runs the collector on a worker thread. If the collector leaves a
        // local file, it is analysed straight away.
        await RunTransferActionAsync(
            "Cihazdan donanım test logu çekiliyor...",
            () => _manualLogCollector.CollectLatest(default));
    }

    private async void BtnRetryTransfer_Click(object sender, RoutedEventArgs e)
    {
        // A retry needs a SessionId from the previous transfer. Without one, the user is sent to a
        // fresh pull instead.
        var summary = _latestTransferSummary ?? _telemetryReader.ReadLatest();

        if (summary == null || string.IsNullOrWhiteSpace(summary.SessionId))
        {
            SetStatus("Son transfer bilgisi eksik. Cihazdan Log Çek seçeneğini kullanın.");
            return;
        }

        await RunTransferActionAsync(
            "Son donanım test transferi tekrar deneniyor...",
            () => _manualLogCollector.RetryLast(summary, default));
    }

    private void BtnRefreshTransfers_Click(object sender, RoutedEventArgs e)
    {
        RefreshTransferSummary();
        SetStatus("Transfer geçmişi yenilendi.");
    }

    private async void BtnOpenTransferLog_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the log path. A null Tag or a Tag that is not a string
        // gives null, and then the missing-path message is shown.
        var path = (sender as FrameworkElement)?.Tag as string;

        if (string.IsNullOrWhiteSpace(path))
        {
            SetStatus("Bu transfer için log dosyası bilgisi bulunamadı.");
            return;
        }

        if (!File.Exists(path))
        {
            SetStatus("Transfer log dosyası bulunamadı.");
            return;
        }

        await LoadLogFileAsync(path);
    }

    private void BtnExportHtml_Click(object sender, RoutedEventArgs e)
    {
        ExportCurrent("html");
    }

    private void BtnExportJson_Click(object sender, RoutedEventArgs e)
    {
        ExportCurrent("json");
    }

    private void BtnReportSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new HardwareTestReportSettingsWindow();

        // The report is rebuilt only when the settings dialog returns true. A cancelled dialog, or
        // a modeless fallback that returns null, leaves the current report as it is.
        if (ShowWindowDialogSafe(dialog) == true)
        {
            if (_currentReport != null)
            {
                // The rebuild reuses the stored raw log, source path and version, so the new
                // settings apply without reading the file again. It runs on the UI thread.
                var rebuilt = _reportBuilder.Build(
                    _currentReport.RawLog,
                    _currentReport.SourceFilePath,
                    _currentReport.AppVersion);

                ApplyReport(rebuilt);
            }

            SetStatus("Rapor ayarları kaydedildi.");
        }
    }

    /// <summary>
    /// WPF refuses an Owner that has not been shown or that is the dialog itself. So the owner is
    /// only set when the host is loaded and visible and is a different window.
    /// </summary>
    private bool? ShowWindowDialogSafe(Window dialog)
    {
        try
        {
            var owner = Window.GetWindow(this);

            if (owner != null && owner.IsLoaded && owner.IsVisible && !ReferenceEquals(owner, dialog))
                dialog.Owner = owner;

            return dialog.ShowDialog();
        }
        catch (InvalidOperationException)
        {
            // Tum acik pencereler kapatilmissa WPF Owner atamayi reddedebilir.
            // Yine de analiz/export arayuzu kapanmaz; modal deneme, sonra normal goster.
            try
            {
                // The owner is cleared and the modal attempt repeated. If that also throws, the
                // dialog is shown modeless and null is returned, so the caller skips its confirmed
                // branch.
                dialog.Owner = null;
                return dialog.ShowDialog();
            }
            catch
            {
                dialog.Show();
                return null;
            }
        }
    }

    private async void BtnSaveAllReports_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReport == null)
        {
            SetStatus("Geçmişe kaydetmek için önce bir log analiz edin.");
            return;
        }

        try
        {
            SetBusy(true, "Rapor geçmişe kaydediliyor...");

            // The transfer summary may be null when no telemetry exists. It is passed to
            // SaveToHistory as it is.
            var transfer = _latestTransferSummary ?? _telemetryReader.ReadLatest();

            // _currentReport is read on the worker thread. SetBusy has disabled the window, so no
            // button can replace the report while the save runs.
            var saved = await Task.Run(() => _historyService.SaveToHistory(
                _currentReport,
                transfer));

            RefreshReportHistory();
            SetStatus("Rapor geçmişe kaydedildi: " + saved.HtmlReportPath);
        }
        catch (Exception ex)
        {
            SetStatus("Rapor geçmişe kaydedilemedi: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void BtnRefreshReportHistory_Click(object sender, RoutedEventArgs e)
    {
        RefreshReportHistory();
        SetStatus("Rapor geçmişi yenilendi.");
    }

    private void ReportHistoryFilter_Changed(object sender, RoutedEventArgs e)
    {
        // TextChanged and SelectionChanged (from SelectedIndex="0" in XAML) fire during
        // InitializeComponent. Searching then would run before the window is ready. The window
        // itself is only embedded, never shown, so the loaded state is the filter control's.
        if (sender is FrameworkElement { IsLoaded: false })
            return;

        RefreshReportHistory();
    }

    private void BtnOpenHistoryFile_Click(object sender, RoutedEventArgs e)
    {
        var path = (sender as FrameworkElement)?.Tag as string;

        if (string.IsNullOrWhiteSpace(path))
        {
            SetStatus("Rapor dosyası bilgisi bulunamadı.");
            return;
        }

        // false opens the file itself with its associated program. The folder button passes true
        // to select the same file in Explorer.
        OpenPath(path, false);
    }

    private void BtnShowHistoryFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = (sender as FrameworkElement)?.Tag as string;

        if (string.IsNullOrWhiteSpace(path))
        {
            SetStatus("Rapor klasörü bilgisi bulunamadı.");
            return;
        }

        // The Tag must be a file path, not a folder, because OpenPath rejects anything for which
        // File.Exists fails.
        OpenPath(path, true);
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops offer the Copy effect. Marking the event handled stops the default drag
        // handling from overriding that choice.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;

        e.Handled = true;
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
            return;

        // Only the first dropped file is analysed. Any other dropped files are ignored.
        await LoadLogFileAsync(files[0]);
    }

    /// <summary>
    /// Checks go from cheapest to costliest: existence, extension, size, then reading. Every early
    /// return still passes through finally. SetBusy(false) carries no message, so the status set
    /// just before the return stays visible.
    /// </summary>
    private async Task LoadLogFileAsync(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                SetStatus("Dosya bulunamadı.");
                return;
            }

            // A path with no extension gives an empty string, which fails both comparisons and is
            // rejected.
            var extension = Path.GetExtension(path);

            if (!extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("Lütfen .txt veya .log uzantılı bir dosya seçin.");
                return;
            }

            var info = new FileInfo(path);

            if (info.Length <= 0)
            {
                SetStatus("Seçilen dosya boş.");
                return;
            }

            if (info.Length > MaxLogFileSizeBytes)
            {
                SetStatus("Dosya çok büyük. Güvenli analiz sınırı 20 MB.");
                return;
            }

            SetBusy(true, "Dosya okunuyor...");

            var rawLog = await Task.Run(() => ReadTextWithFallback(path));

            // Content that decodes to only whitespace is treated the same as content that could
            // not be read.
            if (string.IsNullOrWhiteSpace(rawLog))
            {
                SetStatus("Log içeriği okunamadı veya boş.");
                return;
            }

            SetStatus("Log analiz ediliyor...");

            // The executing assembly's version, or an empty string if it has none. It is stored on
            // the report as AppVersion and reused when the settings rebuild runs.
            var version = Assembly.GetExecutingAssembly()
                .GetName()
                .Version?
                .ToString() ?? string.Empty;

            var report = await Task.Run(() => _reportBuilder.Build(rawLog, path, version));

            // After the await, execution is back on the UI thread, so ApplyReport can set controls
            // directly.
            ApplyReport(report);
            SetStatus("Analiz tamamlandı.");
        }
        catch (Exception ex)
        {
            SetStatus("Log analiz edilemedi: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The whole file is read into memory. The earlier size check bounds this at 20 MB.
    /// </summary>
    private static string ReadTextWithFallback(string path)
    {
        var bytes = File.ReadAllBytes(path);

        try
        {
            var utf8 = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');

            if (!string.IsNullOrWhiteSpace(utf8))
                return utf8;
        }
        catch
        {
            // UTF-8 başarısızsa eski Türkçe Windows dosyaları için Windows-1254 dene.
        }

        // This path is also reached when valid UTF-8 decodes to only whitespace. The fallback
        // result is returned even if it is blank, and the caller handles that case.
        return DecodeWindows1254(bytes).TrimStart('\uFEFF');
    }

    /// <summary>
    /// Each byte becomes exactly one char, so the output length equals the input length. Listed
    /// bytes use the table. Every other byte value n becomes the char with code n.
    /// </summary>
    private static string DecodeWindows1254(byte[] bytes)
    {
        var chars = new char[bytes.Length];

        for (var i = 0; i < bytes.Length; i++)
        {
            chars[i] = bytes[i] switch
            {
                0x80 => '€',
                0x82 => '‚',
                0x83 => 'ƒ',
                0x84 => '„',
                0x85 => '…',
                0x86 => '†',
                0x87 => '‡',
                0x88 => 'ˆ',
                0x89 => '‰',
                0x8A => 'Š',
                0x8B => '‹',
                0x8C => 'Œ',
                0x91 => '‘',
                0x92 => '’',
                0x93 => '“',
                0x94 => '”',
                0x95 => '•',
                0x96 => '–',
                0x97 => '—',
                0x98 => '˜',
                0x99 => '™',
                0x9A => 'š',
                0x9B => '›',
                0x9C => 'œ',
                0x9F => 'Ÿ',
                0xD0 => 'Ğ',
                0xDD => 'İ',
                0xDE => 'Ş',
                0xF0 => 'ğ',
                0xFD => 'ı',
                0xFE => 'ş',
                _ => (char)bytes[i]
            };
        }

        return new string(chars);
    }

    private void ApplyReport(HardwareTestReport report)
    {
        // The report is stored before the controls are filled, so export and save act on what is
        // displayed.
        _currentReport = report;

        txtSourcePath.Text = string.IsNullOrWhiteSpace(report.SourceFilePath)
            ? "-"
            : report.SourceFilePath;

        // For example, a score of 87 is shown as "87/100".
        txtHealthScore.Text = report.HealthScore + "/100";
        // This tile counts the Critical findings. The other tiles read the precomputed
        // counts, where a missing key gives 0.
        txtCriticalCount.Text = report.Findings.Count(x =>
            x.RiskLevel == HardwareTestRiskLevel.Critical).ToString();
        txtOsRestrictedCount.Text = report.RiskCounts
            .GetValueOrDefault(HardwareTestRiskLevel.OsRestricted)
            .ToString();
        txtRetestCount.Text = report.RiskCounts
            .GetValueOrDefault(HardwareTestRiskLevel.TestEnvironment)
            .ToString();
        txtPassCount.Text = report.StatusCounts
            .GetValueOrDefault(HardwareTestStatus.Pass)
            .ToString();

        gridFindings.ItemsSource = report.Findings;
        // The placeholder appears only when the findings list is empty, so the grid and the
        // placeholder never show together.
        emptyFindingsPanel.Visibility = report.Findings.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        txtTechnicianReport.Text = report.TechnicianReportText;
        txtCustomerReport.Text = report.CustomerReportText;
        txtRawLog.Text = report.RawLog;
        // Hides the placeholder shown before any report has been applied. No later call shows it
        // again.
        emptyReportPanel.Visibility = Visibility.Collapsed;
    }

    private void ExportCurrent(string format)
    {
        if (_currentReport == null)
        {
            SetStatus("Export için önce bir log analiz edin.");
            return;
        }

        try
        {
            // "html" and "json" are matched case-insensitively, and any other string exports text.
            // Only the JSON export includes transfer telemetry, taken from the cache or read
            // fresh.
            var path = format.Equals("html", StringComparison.OrdinalIgnoreCase)
                ? _exportService.ExportHtml(_currentReport, null)
                : format.Equals("json", StringComparison.OrdinalIgnoreCase)
                    ? _exportService.ExportJson(_currentReport, _latestTransferSummary ?? _telemetryReader.ReadLatest(), null)
                    : _exportService.ExportTxt(_currentReport, null);

            SetStatus("Rapor kaydedildi: " + path);
        }
        catch (Exception ex)
        {
            SetStatus("Rapor kaydedilemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// The action runs on a worker thread. When it leaves an existing local file, that file goes
    /// through the normal load path. The nested load calls SetBusy itself, so its finally enables
    /// the window again before this method's finally runs.
    /// </summary>
    private async Task RunTransferActionAsync(string busyMessage, Func<HardwareTestLogTransferResult> action)
    {
        try
        {
            SetBusy(true, busyMessage);

            var result = await Task.Run(action);

            // The summary is refreshed before the result is used, so the transfer grid shows the
            // new telemetry even if analysis follows.
            RefreshTransferSummary();

            if (!string.IsNullOrWhiteSpace(result.LocalPath) && File.Exists(result.LocalPath))
            {
                // LoadLogFileAsync replaces this message almost at once with its own progress and
                // result text.
                SetStatus(result.Message + " Log analiz ediliyor...");
                await LoadLogFileAsync(result.LocalPath);
                return;
            }

            SetStatus(string.IsNullOrWhiteSpace(result.Message)
                ? "Log transferi tamamlanamadı."
                : result.Message);
        }
        catch (Exception ex)
        {
            SetStatus("Log transfer işlemi tamamlanamadı: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
            // This second refresh runs on every path, including failures, so telemetry a failed
            // transfer wrote is still shown.
            RefreshTransferSummary();
        }
    }

    /// <summary>
    /// The newest summary updates both the cache and the detail fields. The grid gets the
    /// ReadLatest(10) result, and its first row is selected only when a latest summary exists.
    /// </summary>
    private void RefreshTransferSummary()
    {
        var latest = _telemetryReader.ReadLatest();
        _latestTransferSummary = latest;

        gridTransferHistory.ItemsSource = _telemetryReader.ReadLatest(10);
        gridTransferHistory.SelectedIndex = latest == null ? -1 : 0;

        if (latest == null)
        {
            txtTransferMessage.Text = "Henüz transfer geçmişi bulunamadı.";
            txtTransferState.Text = "-";
            txtTransferTime.Text = "-";
            txtTransferFolder.Text = "-";
            txtTransferLineCount.Text = "-";
            // Flags and path are cleared to empty strings rather than "-", unlike the other
            // fields.
            txtTransferFlags.Text = "";
            txtTransferPath.Text = "";
            return;
        }

        txtTransferMessage.Text = latest.UserMessage;
        txtTransferState.Text = string.IsNullOrWhiteSpace(latest.FinalState)
            ? "-"
            : latest.FinalState;

        txtTransferTime.Text = latest.FinishedAt?.ToString("dd.MM.yyyy HH:mm:ss") ?? "-";
        txtTransferFolder.Text = string.IsNullOrWhiteSpace(latest.FinalFolder)
            ? "-"
            : latest.FinalFolder;

        txtTransferLineCount.Text = latest.TestLineCount.ToString();

        txtTransferFlags.Text =
            "Analize uygun: " + (latest.IsUsableForAnalysis ? "Evet" : "Hayır") +
            " | Kısmi: " + (latest.IsPartial ? "Evet" : "Hayır") +
            " | Logcat: " + (latest.LogcatFallbackUsed ? "Kullanıldı" : "Yok") +
            " | Status: " + (latest.StatusFileRead ? "Okundu" : "Yok") +
            " | Summary: " + (latest.SummaryFileRead ? "Okundu" : "Yok");

        // When no final log path was recorded, this field shows the hard failure reason instead.
        txtTransferPath.Text = string.IsNullOrWhiteSpace(latest.FinalLogPath)
            ? latest.HardFailureReason
            : latest.FinalLogPath;
    }

    private void RefreshReportHistory()
    {
        try
        {
            // The null-conditional reads allow this to run before the filter controls exist. With
            // no selected item, each filter falls back to "Tümü".
            var search = txtReportSearch?.Text ?? string.Empty;
            var risk = (cmbRiskFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tümü";
            var partial = (cmbPartialFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Tümü";
            // At most 20 history items are requested. Any exception empties the grid and sets no
            // status message.
            var items = _historyService.Search(search, risk, partial, 20);
            gridReportHistory.ItemsSource = items;
        }
        catch
        {
            gridReportHistory.ItemsSource = Array.Empty<HardwareTestReportHistoryItem>();
        }
    }

    private void OpenPath(string path, bool selectInFolder)
    {
        try
        {
            if (!File.Exists(path))
            {
                SetStatus("Rapor dosyası bulunamadı.");
                return;
            }

            // explorer.exe with /select and the quoted path opens the containing folder with the
            // file highlighted. UseShellExecute is needed so the file opens with its associated
            // program.
            var startInfo = selectInFolder
                ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                : new ProcessStartInfo(path) { UseShellExecute = true };

            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            SetStatus("Rapor açılamadı: " + ex.Message);
        }
    }

    private void SetBusy(bool isBusy, string? message = null)
    {
        // Disabling the window disables every child control, which stops a second load, transfer
        // or export from starting while one is running. A message is written only when one is
        // given.
        IsEnabled = !isBusy;

        if (!string.IsNullOrWhiteSpace(message))
            txtStatus.Text = message;
    }

    private void SetStatus(string message)
    {
        txtStatus.Text = message;
    }
}
