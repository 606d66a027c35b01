using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SelriZa.Apple.Models;
using SelriZa.Apple.Services;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

/// <summary>
/// The panic analysis page of the Apple service center, built in code: pick a panic log (.ips,
/// .panic, .txt) or a screenshot, read the report, and save it as text or JSON. Each report also
/// goes to the panel's panic archive queue, which delivers it when a licence session exists. The
/// first part candidate's picture is looked up, and the technician's verdict can be sent as feedback.
/// The connected iPhone's panic logs can also be pulled and triaged together.
/// </summary>
public class ApplePanicAnalyzerView : UserControl
{
    private readonly ApplePanicAnalyzerService _analyzer = new();
    private readonly ApplePanicReportService _reportService = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _report = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
    private readonly Button _save = new() { Content = "Raporu Kaydet", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
    private readonly Button _feedback = new() { Content = "Geri Bildirim Gönder", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
    private readonly Image _partImage = new() { MaxHeight = 160, HorizontalAlignment = HorizontalAlignment.Left };
    private ApplePanicParseResult? _result;

    public ApplePanicAnalyzerView()
    {
        var open = new Button { Content = "Panic Log / Görsel Seç", Padding = new Thickness(12, 4, 12, 4) };
        open.Click += async (_, _) => await OpenAsync();
        var device = new Button { Content = "iPhone Panic Loglarını Oku", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
        device.Click += async (_, _) => await TriageDeviceLogsAsync();
        _save.Click += (_, _) => Save();
        _feedback.Click += async (_, _) => await SendFeedbackAsync();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { open, device, _save, _feedback } };
        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(buttons, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        DockPanel.SetDock(_partImage, Dock.Top);
        layout.Children.Add(buttons);
        layout.Children.Add(_status);
        layout.Children.Add(_partImage);
        layout.Children.Add(_report);
        Content = layout;
        PanicArchiveDeliveryService.Instance.StatusChanged += message => Dispatcher.InvokeAsync(() => _status.Text += Environment.NewLine + message);
    }

    private async Task OpenAsync()
    {
        var dialog = new OpenFileDialog { Filter = "Panic log (*.ips;*.panic;*.txt;*.log)|*.ips;*.panic;*.txt;*.log|Görsel (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog() != true)
            return;

        _status.Text = "Analiz ediliyor...";
        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        var isImage = extension is ".png" or ".jpg" or ".jpeg" or ".bmp";
        _result = isImage
            ? await _analyzer.AnalyzeImageAsync(dialog.FileName)
            : await _analyzer.AnalyzeFileAsync(dialog.FileName);
        var analysis = _result.Analysis;
        _status.Text = $"{_result.FileName}: {analysis?.Category} · güven {analysis?.ConfidenceLevel} ({analysis?.ConfidenceScore})";
        _report.Text = _reportService.BuildTextExport(_result);
        _save.IsEnabled = _feedback.IsEnabled = true;
        await PanicArchiveDeliveryService.Instance.QueueSafelyAsync(_result, isImage ? "image" : "file");
        _partImage.Source = null;
        var picture = await new ApplePartImageLookupService().FindAsync(analysis?.PartCandidates.FirstOrDefault());
        if (picture is not null)
        {
            _partImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(picture.ImagePath));
            _status.Text += Environment.NewLine + "Parça görseli: " + picture.Caption;
        }
    }

    /// <summary>Pulls every panic log the connected iPhone holds and shows their triage, newest first.</summary>
    private async Task TriageDeviceLogsAsync()
    {
        _status.Text = "iPhone panic logları okunuyor...";
        var read = await new ApplePanicDeviceReadService().ReadAvailableLogsAsync();
        if (!read.Success)
        {
            _status.Text = read.Message;
            return;
        }

        var triage = await new ApplePanicTriageService().AnalyzeLogsAsync(read.Logs);
        _status.Text = $"{read.DeviceName}: {triage.AnalyzedLogCount}/{triage.TotalLogCount} log incelendi, {triage.FailedLogCount} okunamadı.";
        var summaries = new[] { triage.LatestLogSummary, triage.HighestConfidenceSummary, triage.CategoryDistributionSummary, triage.RepeatedCategorySummary, triage.RepeatedPatternSummary };
        _report.Text = string.Join(Environment.NewLine, summaries.Where(x => !string.IsNullOrWhiteSpace(x))) + Environment.NewLine + Environment.NewLine +
                       string.Join(Environment.NewLine, triage.Items.Select(x => $"{x.TimestampText} · {x.ShortFileName} · {x.Category} ({x.ConfidenceScore}) · {x.AnalysisStatus} · {x.SummaryPreview}"));
    }

    private void Save()
    {
        if (_result is null)
            return;
        var dialog = new SaveFileDialog { FileName = _reportService.GetSuggestedFileName(_result, ".txt"), Filter = "Metin (*.txt)|*.txt|JSON (*.json)|*.json" };
        if (dialog.ShowDialog() != true)
            return;
        var json = Path.GetExtension(dialog.FileName).Equals(".json", StringComparison.OrdinalIgnoreCase);
        File.WriteAllText(dialog.FileName, json ? _reportService.BuildJsonExport(_result) : _report.Text);
        _status.Text = "Kaydedildi: " + dialog.FileName;
    }

    private async Task SendFeedbackAsync()
    {
        if (_result is null)
            return;
        var token = PanicArchiveDeliveryService.ResolveToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show("Geri bildirim icin lisans oturumu bulunamadi.", "Panic Geri Bildirimi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var analysis = _result.Analysis;
        var parts = string.Join(Environment.NewLine, analysis?.PartCandidates.Select(x => x.DisplayText) ?? []);
        var dialog = new ApplePanicFeedbackWindow($"{_result.ProductModel} / {analysis?.Category} / {analysis?.Summary}", parts) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            await new KnowledgeApiClient().SubmitPanicAnalysisFeedbackAsync(new CreatePanicAnalysisFeedbackRequest
            {
                SourceType = Path.GetExtension(_result.FileName).TrimStart('.'),
                FileName = Path.GetFileName(_result.FileName),
                DeviceModel = _result.ProductModel ?? string.Empty,
                Category = analysis?.Category ?? string.Empty,
                Summary = analysis?.Summary ?? string.Empty,
                PartCandidates = parts,
                FeedbackResult = dialog.FeedbackResult,
                CorrectPart = dialog.CorrectPart,
                UserNote = dialog.UserNote
            }, token);
            _status.Text = "Geri bildirim gonderildi.";
        }
        catch (KnowledgeApiException ex)
        {
            _status.Text = "Geri bildirim gonderilemedi: " + ex.Message;
        }
    }
}
