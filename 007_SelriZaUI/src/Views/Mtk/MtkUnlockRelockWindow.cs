using System.Windows;
using System.Windows.Controls;
using SelriZa.UI.Models.Mtk;
using SelriZa.UI.Services.Mtk;
using SelriZa.UI.Services.Xiaomi;

namespace SelriZa.UI.Views.Mtk;

/// <summary>
/// MTK bootloader unlock/relock, built in code: read the phone in fastboot mode, match it against
/// the support matrix, confirm the safety checks, review the plan and run it through the engine
/// adapter (a dry run in this build). Each run is saved as a report and recorded as a lab
/// verification with its recommendation and the DA/loader match of the matched profile. The
/// support matrix is imported and exported through file dialogs, and saved lab reports are listed.
/// </summary>
public class MtkUnlockRelockWindow : Window
{
    private readonly XiaomiFastbootDeviceService _fastboot = new();
    private readonly IMtkSafetyGateService _safetyGate = new MtkSafetyGateService();
    private readonly IMtkUnlockPlanBuilder _planBuilder = new MtkUnlockPlanBuilder();
    private readonly IMtkEngineAdapter _engine = new DryRunMtkEngineAdapter();
    private readonly IMtkReportService _reports = new MtkReportService();
    private readonly ComboBox _operation = new() { ItemsSource = Enum.GetValues<MtkOperationType>(), SelectedIndex = 0, Width = 200 };
    private readonly StackPanel _checks = new();
    private readonly TextBox _log = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 220 };
    private readonly Button _run = new() { Content = "Plani Calistir", IsEnabled = false, Padding = new Thickness(10, 4, 10, 4) };
    private MtkDeviceInfo _device = new();
    private MtkSupportMatchResult _support = new();
    private MtkSafetyCheckResult? _safety;

    public MtkUnlockRelockWindow()
    {
        Title = "MTK Bootloader Unlock / Relock";
        Width = 860;
        Height = 700;
        _engine.LogReceived += (_, entry) => Dispatcher.Invoke(() => Log($"[{entry.Level}] {entry.Step}: {entry.Message}"));
        var read = new Button { Content = "Cihazi Oku", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        read.Click += async (_, _) => await ReadAsync();
        var import = new Button { Content = "Matrisi Ice Aktar", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 6, 0) };
        import.Click += async (_, _) => await ImportMatrixAsync();
        var export = new Button { Content = "Matrisi Disa Aktar", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0) };
        export.Click += async (_, _) => await ExportMatrixAsync();
        var history = new Button { Content = "Lab Gecmisi", Padding = new Thickness(10, 4, 10, 4) };
        history.Click += (_, _) => ShowLabHistory();
        _operation.SelectionChanged += (_, _) => BuildChecks();
        _run.Click += async (_, _) => await RunAsync();
        var top = new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { read, _operation, import, export, history } },
                new TextBlock { Text = "Guvenlik onaylari", Margin = new Thickness(0, 10, 0, 4), FontWeight = FontWeights.SemiBold },
                _checks,
                _run
            }
        };
        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(top, Dock.Top);
        layout.Children.Add(top);
        layout.Children.Add(_log);
        Content = layout;
    }

    private MtkOperationType Operation => (MtkOperationType)_operation.SelectedItem;

    private void Log(string line) => _log.AppendText(line + Environment.NewLine);

    private async Task ReadAsync()
    {
        var fastboot = await _fastboot.ScanAsync(CancellationToken.None);
        _device = new MtkDeviceInfo
        {
            DeviceFound = fastboot.DeviceFound,
            MultipleDevicesFound = fastboot.MultipleDevicesFound,
            Serial = fastboot.Serial,
            Product = fastboot.Product,
            Codename = fastboot.Product,
            BootMode = fastboot.DeviceFound ? MtkBootMode.Fastboot : MtkBootMode.Unsupported,
            BootloaderState = fastboot.IsUnlocked switch { true => MtkUnlockState.Unlocked, false => MtkUnlockState.Locked, _ => MtkUnlockState.Unknown },
            Message = fastboot.Message,
            RawSignals = [fastboot.RawGetvarSummary]
        };
        _support = MtkSupportMatrixService.Match(_device);
        Log($"Cihaz: {(_device.DeviceFound ? _device.Product + " / " + _device.Serial : "bulunamadi")} · Bootloader: {_device.BootloaderState}");
        Log($"Destek: {_support.MatchType} / {_support.Status} {_support.UnlockDisabledReason}".Trim());
        BuildChecks();
    }

    private async Task ImportMatrixAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Destek matrisi (*.json)|*.json" };
        if (dialog.ShowDialog() != true)
            return;
        var result = await new MtkSupportMatrixImportExportService().ImportSupportMatrixAsync(dialog.FileName, overwrite: true, CancellationToken.None);
        Log(result.Message);
        if (result.Success && _device.DeviceFound)
            await ReadAsync();
    }

    private async Task ExportMatrixAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Destek matrisi (*.json)|*.json", FileName = "MtkSupportMatrix.json" };
        if (dialog.ShowDialog() == true)
            Log((await new MtkSupportMatrixImportExportService().ExportSupportMatrixAsync(dialog.FileName, CancellationToken.None)).Message);
    }

    private void ShowLabHistory()
    {
        var history = new MtkLabReportService().LoadHistory();
        Log($"Lab gecmisi: {history.Count} rapor");
        foreach (var item in history)
            Log($"{item.CreatedAt:dd.MM.yyyy HH:mm} · {item.Device} / {item.Product} / {item.Chipset} · {item.MatchType} · {item.FinalStatus} · {item.FinalRecommendation} · Engel: {item.BlockingCount} · {item.ReportPath}");
    }

    private void BuildChecks()
    {
        _checks.Children.Clear();
        _safety = _safetyGate.BuildChecks(Operation, _device, _support);
        foreach (var check in _safety.Checks)
        {
            var box = new CheckBox { Content = check.Text, Tag = check, Margin = new Thickness(0, 2, 0, 2) };
            box.Checked += (_, _) => check.Confirmed = true;
            box.Unchecked += (_, _) => check.Confirmed = false;
            _checks.Children.Add(box);
        }

        _run.IsEnabled = _device.DeviceFound;
    }

    private async Task RunAsync()
    {
        if (_safety is null)
            return;
        var profile = new MtkEngineProfile { ProfileName = "DryRun" };
        var status = _engine.GetStatus(profile);
        var plan = _planBuilder.Build(Operation, _device, _support, status);
        foreach (var command in plan.Commands)
            Log($"{command.Order}. {command.Step}: {command.Action} [{command.Status}]");
        // The gate decides a real start; a dry-run plan (the only engine this build has) still runs
        // as a dry run, which writes nothing.
        if (!_safetyGate.CanStart(Operation, _device, _support, status, _safety, out var reason))
        {
            Log("Gercek islem baslatilamaz: " + reason);
            if (!plan.IsDryRun)
                return;
        }

        var result = await _engine.ExecuteAsync(plan, _device, profile, CancellationToken.None);
        Log(result.Message);
        var path = await _reports.SaveAsync(new MtkReport { Device = _device, SupportMatch = _support, Plan = plan, Result = result }, CancellationToken.None);
        Log("Rapor: " + path);
        await RecordLabVerificationAsync(profile, status, plan, result);
    }

    /// <summary>Read-only tests and the dry-run simulation of this run, with a recommendation, saved to the lab history.</summary>
    private async Task RecordLabVerificationAsync(MtkEngineProfile profile, MtkEngineStatus status, MtkUnlockPlan plan, MtkOperationResult dryRun)
    {
        var lab = new MtkLabVerificationService();
        var session = lab.CreateSession(Environment.UserName, _device, _support, profile, status, _safety!);
        var loader = new MtkDaLoaderMatchService().Match(_device, _support, profile, Operation);
        Log($"Loader: {loader.SelectionStatus} · {loader.Profile?.DisplayName} {loader.Message}".Trim());
        var eligibility = new MtkOperationEligibilityService().Evaluate(Operation, _device, _support, status, profile, _safety!, new MtkCertificationResult(), loader);
        Log("Uygunluk: " + eligibility.Summary);
        // Both runs merge their steps and evidence into the session themselves.
        lab.RunReadOnlyTests(session, _device, _support, profile, status, _safety!, new MtkSupportMatrixValidationService().ValidateProfiles(MtkSupportMatrixService.LoadProfiles()), eligibility);
        lab.RunDryRunSimulation(session, plan, plan, eligibility, eligibility, dryRun);
        session.FinalRecommendation = new MtkLabRecommendationService().BuildRecommendation(session, out var message);
        session.FinalRecommendationMessage = message;
        Log($"Lab: {session.FinalRecommendation} · {message}");
        Log("Lab raporu: " + await new MtkLabReportService().SaveAsync(session, CancellationToken.None));
    }
}
