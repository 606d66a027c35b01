using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SelriZa.Apple.Models;
using SelriZa.Apple.Services;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views;

/// <summary>
/// The panic analysis page of the Apple service center, built in code: pick a panic log (.ips,
/// .panic, .txt) or a screenshot, read the report, and save it as text or JSON. Each report also
/// goes to the panel's panic archive queue, which delivers it when a licence session exists.
/// </summary>
public class ApplePanicAnalyzerView : UserControl
{
    private readonly ApplePanicAnalyzerService _analyzer = new();
    private readonly ApplePanicReportService _reportService = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _report = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas") };
    private readonly Button _save = new() { Content = "Raporu Kaydet", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
    private ApplePanicParseResult? _result;

    public ApplePanicAnalyzerView()
    {
        var open = new Button { Content = "Panic Log / Görsel Seç", Padding = new Thickness(12, 4, 12, 4) };
        open.Click += async (_, _) => await OpenAsync();
        _save.Click += (_, _) => Save();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { open, _save } };
        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(buttons, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        layout.Children.Add(buttons);
        layout.Children.Add(_status);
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
        _save.IsEnabled = true;
        await PanicArchiveDeliveryService.Instance.QueueSafelyAsync(_result, isImage ? "image" : "file");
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
}
