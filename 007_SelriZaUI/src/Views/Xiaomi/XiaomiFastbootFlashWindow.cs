using System.Windows;
using System.Windows.Controls;
using SelriZa.UI.Models.Xiaomi;
using SelriZa.UI.Services;
using SelriZa.UI.Services.Xiaomi;

namespace SelriZa.UI.Views.Xiaomi;

/// <summary>
/// Xiaomi fastboot ROM flashing, built in code: read the device, analyse a fastboot ROM folder
/// (flash_all.bat), review the plan, then run the selected steps with progress. Each scan, analysis
/// and run is logged; a failed run shows its recovery guide. The UFS/eMMC button reads the storage
/// chip through fastboot.
/// </summary>
public class XiaomiFastbootFlashWindow : Window
{
    private readonly XiaomiFastbootDeviceService _deviceService = new();
    private readonly XiaomiFastbootAnalyzerService _analyzer = new();
    private readonly IXiaomiFastbootFlashRunner _runner = new XiaomiFastbootFlashRunner();
    private readonly XiaomiFastbootOperationLogService _operationLog = new();
    private readonly XiaomiFastbootExecutionLogService _executionLog = new();
    private readonly XiaomiFastbootRecoveryGuideService _recoveryGuide = new();
    private readonly FastbootUfsChipCheckService _ufsChipCheck = new();
    private readonly TextBox _folder = new() { MinWidth = 360, Margin = new Thickness(0, 0, 6, 0) };
    private readonly CheckBox _factoryMode = new() { Content = "Factory/service modu", Margin = new Thickness(0, 6, 0, 6) };
    private readonly ListBox _plan = new() { MinHeight = 160 };
    private readonly ProgressBar _progress = new() { Height = 14, Margin = new Thickness(0, 6, 0, 6) };
    private readonly TextBox _log = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 160 };
    private readonly Button _flash = new() { Content = "Flash Baslat", IsEnabled = false };
    private XiaomiFastbootDeviceInfo? _device;
    private XiaomiFastbootAnalysisResult? _analysis;
    private CancellationTokenSource? _run;

    public XiaomiFastbootFlashWindow()
    {
        Title = "Xiaomi Fastboot Flash";
        Width = 900;
        Height = 720;
        _runner.ProgressChanged += (_, e) => Dispatcher.Invoke(() => ShowProgress(e));
        var scan = Button("Cihazi Oku", async () => await ScanAsync());
        var browse = Button("Klasor Sec", Browse);
        var analyse = Button("ROM Analiz", async () => await AnalyseAsync());
        var ufs = Button("UFS/eMMC Oku", async () => await ReadStorageAsync());
        var stop = Button("Durdur", () => _run?.Cancel());
        _flash.Click += async (_, _) => await FlashAsync();
        _flash.Padding = new Thickness(10, 4, 10, 4);
        var layout = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { scan, ufs } },
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { _folder, browse, analyse } },
                _factoryMode,
                _plan,
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { _flash, stop } },
                _progress
            }
        };
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        layout.Children.Add(_log);
        Content = layout;
    }

    private static Button Button(string text, Action onClick)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void Log(string line) => _log.AppendText(line + Environment.NewLine);

    private void Browse()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            _folder.Text = dialog.SelectedPath;
    }

    private async Task ScanAsync()
    {
        _device = await _deviceService.ScanAsync(CancellationToken.None);
        Log($"Cihaz: {(_device.DeviceFound ? _device.Product + " / " + _device.Serial : "bulunamadi")} · Bootloader: {_device.BootloaderState} · {_device.Message}");
        Log("Tarama kaydi: " + await _operationLog.SaveDeviceScanAsync(_device, CancellationToken.None));
    }

    private async Task AnalyseAsync()
    {
        if (!Directory.Exists(_folder.Text))
        {
            Log("ROM klasoru bulunamadi.");
            return;
        }

        _analysis = _analyzer.Analyze(_folder.Text, _device, _factoryMode.IsChecked == true);
        _plan.Items.Clear();
        foreach (var item in _analysis.DryRunPlan.OrderBy(x => x.Order))
            _plan.Items.Add(new CheckBox { Content = $"{item.Order}. {item.Action} {item.Partition} {item.Image} [{item.Policy}]", IsChecked = item.Selected, IsEnabled = item.WillRun, Tag = item });
        Log($"Analiz: {_analysis.DryRunPlan.Count} adim, {_analysis.WillRunCount} calisacak. {(_analysis.IsBlocked ? "ENGEL: " + _analysis.BlockReason : "Engel yok.")}");
        Log("Analiz kaydi: " + await _operationLog.SaveAsync(_analysis, _device, CancellationToken.None));
        _flash.IsEnabled = !_analysis.IsBlocked && _device?.DeviceFound == true;
    }

    private async Task FlashAsync()
    {
        if (_analysis is null || _device is null)
            return;
        foreach (var box in _plan.Items.OfType<CheckBox>())
            ((XiaomiFastbootPlanItem)box.Tag).Selected = box.IsChecked == true;

        _flash.IsEnabled = false;
        _run = new CancellationTokenSource();
        try
        {
            var result = await _runner.ExecuteAsync(new XiaomiFastbootExecutionRequest
            {
                Analysis = _analysis,
                DeviceInfo = _device,
                FactoryServiceModeEnabled = _factoryMode.IsChecked == true,
                FastbootPath = _device.FastbootPath,
                FirmwareFolder = _analysis.FirmwareFolder,
                FlashAllBatPath = _analysis.FlashAllBatPath,
                FastbootdReconnectTimeout = TimeSpan.FromSeconds(90),
                OperationId = Guid.NewGuid().ToString("N")
            }, _run.Token);
            Log(result.Success ? "Flash tamamlandi." : $"Flash durdu: {result.FailureCode} - {result.FailureMessage}");
            if (!result.Success)
                Log(_recoveryGuide.BuildGuide(result.FailureCode));
            Log("Islem kaydi: " + await _executionLog.SaveAsync(result, CancellationToken.None));
        }
        catch (OperationCanceledException)
        {
            Log("Flash kullanici tarafindan durduruldu.");
        }
        finally
        {
            _flash.IsEnabled = true;
        }
    }

    private async Task ReadStorageAsync()
    {
        var chip = await _ufsChipCheck.CheckAsync(CancellationToken.None);
        Log($"Depolama: {chip.StorageType} {chip.StorageVendor} {chip.StorageModel} · {chip.Message} {chip.Warning}".Trim());
    }

    private void ShowProgress(XiaomiFastbootProgressEvent e)
    {
        if (e.TotalCount > 0)
            _progress.Value = 100.0 * e.CompletedCount / e.TotalCount;
        Log(e.Message);
    }
}
