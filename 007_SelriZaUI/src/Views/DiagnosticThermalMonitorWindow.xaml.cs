/*
 * Polls an Android device over adb about once a second and shows its temperatures in a WPF window.
 * A start click arms a DispatcherTimer, and each tick calls ReadAndRenderAsync. That method runs
 * four adb shell commands on a thread-pool thread under a shared five-second deadline and parses
 * thermal-service, sysfs, direct-path and battery text into one list of ThermalReading records. It
 * then passes the resulting ThermalSnapshot to Render on the UI thread. Render picks the hottest
 * reading per category, fills gaps with estimates built from battery, skin, hotspot and the
 * reported thermal status, and sets the text blocks, an overall status and a raw evidence dump.
 * The _isRunning and _isReading flags stop reads from overlapping and silence ticks after
 * StopMonitoring.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelriZa.UI.Views;

public partial class DiagnosticThermalMonitorWindow : Window
{
    /// <summary>
    /// Falls back to plain "adb", which Process resolves through the search path; an empty serial
    /// means no -s argument is passed and adb picks the device itself.
    /// </summary>
    private readonly string _adbPath;
    private readonly string _adbSerial;
    /// <summary>
    /// Ticks arrive on the UI thread, so the async handler can touch controls after each await.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Replaced on every read and cancelled by StopMonitoring; RunAdbShell watches its token to
    /// kill adb.
    /// </summary>
    private CancellationTokenSource? _readCancellation;
    private bool _isRunning;
    /// <summary>
    /// Set for the whole of one read so a tick that fires while a slow read is still awaiting
    /// returns at once instead of launching a second batch of adb processes.
    /// </summary>
    private bool _isReading;
    /// <summary>
    /// Reset on each start; Render turns it into elapsed minutes for LiveEstimateLoadDelta, so the
    /// load bonus restarts from zero after Stop and Start.
    /// </summary>
    private DateTime _monitorStartedAtUtc;

    /// <summary>
    /// Matches entries such as Temperature{mValue=41.5, mType=0, mName=cpu0}, giving value 41.5,
    /// type 0 and name cpu0; the name runs to the next comma or closing brace.
    /// </summary>
    private static readonly Regex ThermalRegex = new(
        @"Temperature\{mValue=(?<value>-?\d+(?:\.\d+)?),\s*mType=(?<type>-?\d+),\s*mName=(?<name>[^,}]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the first "Thermal Status: N" occurrence is used, matched case-insensitively.
    /// </summary>
    private static readonly Regex ThermalStatusRegex = new(
        @"Thermal Status:\s*(?<status>-?\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public DiagnosticThermalMonitorWindow(string adbPath, string adbSerial)
    {
        _adbPath = string.IsNullOrWhiteSpace(adbPath) ? "adb" : adbPath;
        _adbSerial = adbSerial?.Trim() ?? string.Empty;

        InitializeComponent();

        txtDeviceLine.Text = string.IsNullOrWhiteSpace(_adbSerial)
            ? "ADB cihaz: otomatik"
            : "ADB cihaz: " + _adbSerial;

        // ReadAndRenderAsync catches its own failures inside its try block, so this async lambda
        // lets no exception reach the dispatcher.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += async (_, _) => await ReadAndRenderAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer and cancels any read in flight so its adb process is killed when the
        // window goes away.
        StopMonitoring();
        base.OnClosed(e);
    }

    private async void BtnStartStop_Click(object sender, RoutedEventArgs e)
    {
        // The same button toggles; a click while running only stops.
        if (_isRunning)
        {
            StopMonitoring();
            return;
        }

        _isRunning = true;
        _monitorStartedAtUtc = DateTime.UtcNow;
        btnStartStop.Content = "Durdur";
        txtMainStatus.Text = "Canli okuma basladi";
        txtMainStatus.Foreground = BrushFrom("#67E8F9");
        // The timer starts before the first read; a tick that lands while that read is still
        // running finds _isReading set and does nothing.
        _timer.Start();
        // Reads once right away so data appears without waiting for the first one-second tick.
        await ReadAndRenderAsync();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void StopMonitoring()
    {
        // Clearing the flag first makes any later tick or pending ReadAndRenderAsync call return
        // early.
        _isRunning = false;
        _timer.Stop();
        btnStartStop.Content = "Baslat";
        // Cancelling makes RunAdbShell kill adb on its next 100 ms poll; the source is then
        // disposed and dropped.
        _readCancellation?.Cancel();
        _readCancellation?.Dispose();
        _readCancellation = null;
        txtMainStatus.Text = "Durduruldu";
        txtMainStatus.Foreground = BrushFrom("#CBD5E1");
    }

    private async Task ReadAndRenderAsync()
    {
        // Precondition: monitoring is on and no other read is running.
        if (!_isRunning || _isReading)
            return;

        _isReading = true;
        // After a successful read its source is still held, so it is cancelled and disposed here
        // before a new one replaces it; the five-second deadline covers all four adb commands of
        // one snapshot together.
        _readCancellation?.Cancel();
        _readCancellation?.Dispose();
        _readCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        try
        {
            // Task.Run keeps the blocking process waits off the UI thread; the await resumes on
            // the UI thread, where Render may set controls.
            var snapshot = await Task.Run(() => ReadSnapshot(_readCancellation.Token), _readCancellation.Token);
            Render(snapshot);
        }
        catch (OperationCanceledException)
        {
            // Reached when the deadline expires or the token is otherwise cancelled.
            txtMainStatus.Text = "Okuma zaman asimi";
            txtMainStatus.Foreground = BrushFrom("#FBBF24");
        }
        catch (Exception ex)
        {
            // Any other failure, such as adb not being found when the process starts, shows its
            // message in the subtitle.
            txtMainStatus.Text = "ADB okuma hatasi";
            txtMainStatus.Foreground = BrushFrom("#F87171");
            txtMainSubtitle.Text = ex.Message;
        }
        finally
        {
            // Always cleared so the next tick can start a read, whatever the outcome.
            _isReading = false;
        }
    }

    /// <summary>
    /// Runs the commands one after another with one token. Non-zero exit codes do not stop parsing:
    /// each parser works on whatever text came back, and exit codes only travel into the snapshot
    /// for the evidence text.
    /// </summary>
    private ThermalSnapshot ReadSnapshot(CancellationToken token)
    {
        var thermalOut = RunAdbShell("dumpsys thermalservice", token);
        var batteryOut = RunAdbShell("dumpsys battery", token);
        // Prints one "type=temp" line per thermal zone whose files are readable; ParseSysfs splits
        // it at the first '='.
        var sysfsOut = RunAdbShell("for z in /sys/class/thermal/thermal_zone*; do if [ -r \"$z/type\" ] && [ -r \"$z/temp\" ]; then printf \"%s=\" \"$(cat \"$z/type\")\"; cat \"$z/temp\"; fi; done", token);
        // Prints "path=first line" for each listed file that exists; stderr is folded into the
        // output, so a "Permission denied" line lands in the text HasGpuPermissionDenied searches.
        var directOut = RunAdbShell("for f in /sys/devices/platform/10080000.G3D/temp /sys/devices/platform/10080000.G3D/hotplug_out_temp /sys/devices/platform/10080000.G3D/hotplug_in_temp /sys/devices/platform/10300000.mali/tmu /sys/devices/platform/10300000.mali/utilization /sys/class/kgsl/kgsl-3d0/temp /sys/devices/soc/5000000.qcom,kgsl-3d0/kgsl/kgsl-3d0/temp /sys/class/thermal/thermal_message/gpu_temp /sys/class/thermal/thermal_message/ddr_temp /sys/class/thermal/thermal_message/ufs_temp; do if [ -e \"$f\" ]; then printf \"%s=\" \"$f\"; cat \"$f\" 2>&1 | head -1; fi; done", token);

        var readings = new List<ThermalReading>();
        readings.AddRange(ParseThermalService(thermalOut.Output));
        readings.AddRange(ParseSysfs(sysfsOut.Output));
        // Paths ending in /utilization or containing hotplug_ are kept out of the readings and
        // remain visible only in the raw evidence.
        readings.AddRange(ParseSysfs(directOut.Output).Where(r =>
            !r.Name.EndsWith("/utilization", StringComparison.OrdinalIgnoreCase) &&
            !r.Name.Contains("hotplug_", StringComparison.OrdinalIgnoreCase)));
        // List order has no effect on selection, because every consumer sorts by temperature.
        readings.AddRange(ParseBattery(batteryOut.Output));

        return new ThermalSnapshot(
            readings,
            ParseThermalStatus(thermalOut.Output),
            thermalOut.ExitCode,
            batteryOut.ExitCode,
            sysfsOut.ExitCode,
            directOut.ExitCode,
            thermalOut.Output,
            batteryOut.Output,
            sysfsOut.Output,
            directOut.Output);
    }

    /// <summary>
    /// Builds "adb [-s serial] shell &lt;command&gt;"; ArgumentList passes the whole shell command
    /// as one argument. The result joins stdout and stderr with a newline between them.
    /// </summary>
    private (int ExitCode, string Output) RunAdbShell(string shellCommand, CancellationToken token)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = _adbPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        if (!string.IsNullOrWhiteSpace(_adbSerial))
        {
            process.StartInfo.ArgumentList.Add("-s");
            process.StartInfo.ArgumentList.Add(_adbSerial);
        }

        process.StartInfo.ArgumentList.Add("shell");
        process.StartInfo.ArgumentList.Add(shellCommand);

        if (!process.Start())
            throw new InvalidOperationException("ADB baslatilamadi.");

        // Both pipes are drained at the same time before waiting; reading them one after the other
        // could stall if the child filled the other pipe's buffer.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        // Waits in 100 ms slices so cancellation is noticed within about that long.
        while (!process.WaitForExit(100))
        {
            if (token.IsCancellationRequested)
            {
                try
                {
                    // Kills the whole process tree and ignores errors, since the process can exit
                    // between the check and the kill.
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch { }

                // Surfaces as OperationCanceledException in ReadAndRenderAsync.
                token.ThrowIfCancellationRequested();
            }
        }

        // The process has exited, so both reads finish; blocking here is off the UI thread.
        var stdout = stdoutTask.GetAwaiter().GetResult();
        var stderr = stderrTask.GetAwaiter().GetResult();
        return (process.ExitCode, stdout + Environment.NewLine + stderr);
    }

    /// <summary>
    /// Yields readings strictly between -20 and 125 degrees; for example 124.9 is kept and 125 is
    /// dropped.
    /// </summary>
    private static IEnumerable<ThermalReading> ParseThermalService(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            yield break;

        foreach (Match match in ThermalRegex.Matches(output))
        {
            if (!float.TryParse(match.Groups["value"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                continue;
            if (value <= -20 || value >= 125)
                continue;

            var name = match.Groups["name"].Value.Trim();
            // A zero-valued reading whose name contains "SUB" is skipped, while a zero reading
            // under any other name is kept.
            if (value == 0f &&
                name.Contains("SUB", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The regex guarantees digits, so parsing fails only on int overflow, which maps to
            // -1.
            var type = int.TryParse(match.Groups["type"].Value, out var parsedType)
                ? parsedType
                : -1;

            yield return new ThermalReading(value, name, type, "thermalservice:" + name);
        }
    }

    /// <summary>
    /// Returns -1 when the output is empty, the line is missing, or the number does not fit an int;
    /// the estimate tables treat -1 as unknown.
    /// </summary>
    private static int ParseThermalStatus(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return -1;

        var match = ThermalStatusRegex.Match(output);
        return match.Success && int.TryParse(
            match.Groups["status"].Value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var status)
            ? status
            : -1;
    }

    /// <summary>
    /// Expects "name=value" lines and skips lines with no '=' or with a non-numeric value, such as
    /// a "Permission denied" line. The name keeps any text before the first '='.
    /// </summary>
    private static IEnumerable<ThermalReading> ParseSysfs(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            yield break;

        foreach (var raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = raw.Split('=', 2);
            if (parts.Length != 2)
                continue;
            if (!float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                continue;

            // Values over 1000 are taken as millidegrees, so 45000 becomes 45.0. A raw 500 is not
            // scaled and is then rejected by the range check, and so is 1000 itself.
            if (value > 1000)
                value /= 1000f;
            if (value <= -20 || value >= 125)
                continue;

            var name = parts[0].Trim();
            yield return new ThermalReading(value, name, -1, "sysfs:" + name);
        }
    }

    /// <summary>
    /// Uses every "temperature:" line, dividing by 10 so 312 becomes 31.2, and applies the same -20
    /// to 125 window.
    /// </summary>
    private static IEnumerable<ThermalReading> ParseBattery(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            yield break;

        foreach (var raw in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.Trim();
            if (!line.StartsWith("temperature:", StringComparison.OrdinalIgnoreCase))
                continue;

            var value = line["temperature:".Length..].Trim();
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rawValue))
                continue;

            var celsius = rawValue / 10f;
            if (celsius <= -20 || celsius >= 125)
                continue;

            // The type is set to the battery value, so IsBattery matches even if the name checks
            // were changed.
            yield return new ThermalReading(celsius, "BAT", (int)ReadingType.Battery, "dumpsys:battery");
        }
    }

    /// <summary>
    /// Categories are picked independently, so one reading can fill several slots; a name
    /// containing both "cpu" and "ddr" counts as CPU and RAM. The hotspot is the hottest reading of
    /// all.
    /// </summary>
    private void Render(ThermalSnapshot snapshot)
    {
        var cpu = SelectBest(snapshot.Readings, IsCpu);
        var gpu = SelectBest(snapshot.Readings, IsGpu);
        var ram = SelectBest(snapshot.Readings, IsMemory);
        var storage = SelectBest(snapshot.Readings, IsStorage);
        var skin = SelectBest(snapshot.Readings, IsSkin);
        var battery = SelectBest(snapshot.Readings, IsBattery);
        var hotspot = snapshot.Readings.OrderByDescending(x => x.ValueC).FirstOrDefault();
        // Stays at 0 until the first start sets the start time.
        var elapsedMinutes = _monitorStartedAtUtc == default
            ? 0f
            : (float)Math.Max(0, (DateTime.UtcNow - _monitorStartedAtUtc).TotalMinutes);
        // The CPU estimate is built first because every secondary estimate uses it as one
        // candidate.
        var estimatedCpu = EstimateCpu(cpu, skin, battery, hotspot, snapshot.ThermalStatus);
        var estimatedGpu = EstimateSecondary(
            "GPU",
            gpu,
            skin,
            battery,
            hotspot,
            estimatedCpu,
            snapshot.ThermalStatus,
            batteryOffset: 12,
            skinOffset: 8,
            cpuOffset: -4,
            statusFloor: SecondaryFloorForThermalStatus("GPU", snapshot.ThermalStatus),
            loadDelta: LiveEstimateLoadDelta("GPU", elapsedMinutes, snapshot.ThermalStatus),
            min: 25,
            max: 105);
        var estimatedRam = EstimateSecondary(
            "RAM/DDR",
            ram,
            skin,
            battery,
            hotspot,
            estimatedCpu,
            snapshot.ThermalStatus,
            batteryOffset: 5,
            skinOffset: 3,
            cpuOffset: -12,
            statusFloor: SecondaryFloorForThermalStatus("RAM", snapshot.ThermalStatus),
            loadDelta: LiveEstimateLoadDelta("RAM", elapsedMinutes, snapshot.ThermalStatus),
            min: 20,
            max: 90);
        var estimatedStorage = EstimateSecondary(
            "UFS/eMMC",
            storage,
            skin,
            battery,
            hotspot,
            estimatedCpu,
            snapshot.ThermalStatus,
            batteryOffset: 4,
            skinOffset: 2,
            cpuOffset: -15,
            statusFloor: SecondaryFloorForThermalStatus("UFS", snapshot.ThermalStatus),
            loadDelta: LiveEstimateLoadDelta("UFS", elapsedMinutes, snapshot.ThermalStatus),
            min: 20,
            max: 85);

        SetMetric(txtCpuTemp, txtCpuSource, cpu);
        SetEstimatedCpuMetric(estimatedCpu);
        // The GPU fallback text depends on whether a GPU path showed a permission error.
        SetMetricOrEstimate(
            txtGpuTemp,
            txtGpuSource,
            gpu,
            estimatedGpu,
            noRawReason: HasGpuPermissionDenied(snapshot)
                ? "GPU sensor var, ADB izin yok"
                : "Sensor bu cihazda ADB'ye acik degil");
        SetMetricOrEstimate(
            txtRamTemp,
            txtRamSource,
            ram,
            estimatedRam,
            noRawReason: "Sensor bu cihazda ADB'ye acik degil/yok");
        SetMetricOrEstimate(
            txtStorageTemp,
            txtStorageSource,
            storage,
            estimatedStorage,
            noRawReason: "Sensor bu cihazda ADB'ye acik degil/yok");
        SetMetric(txtSkinTemp, txtSkinSource, skin);
        SetMetric(txtBatteryTemp, txtBatterySource, battery);

        // Falls back to the hottest reading when no CPU reading exists.
        var main = cpu ?? hotspot ?? battery;
        var (status, statusColor) = BuildStatus(cpu, skin, battery, hotspot, estimatedCpu, estimatedGpu);
        txtMainStatus.Text = status;
        txtMainStatus.Foreground = statusColor;
        txtMainSubtitle.Text = main == null
            ? $"Raw sensor yok | CPU tahmini: {Format(estimatedCpu.ValueC)} C | GPU tahmini: {Format(estimatedGpu.ValueC)} C | Thermal: {ThermalStatusLabel(snapshot.ThermalStatus)}"
            : $"Raw ana: {Format(main.ValueC)} C ({FriendlyName(main)}) | CPU tahmini: {Format(estimatedCpu.ValueC)} C | GPU/RAM/UFS tahmini: {Format(estimatedGpu.ValueC)}/{Format(estimatedRam.ValueC)}/{Format(estimatedStorage.ValueC)} C";
        // Local wall-clock time of the last successful render.
        txtLastRead.Text = DateTime.Now.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        txtRawEvidence.Text = BuildRawEvidence(snapshot);
    }

    /// <summary>
    /// Returns the hottest matching reading, or null when none match.
    /// </summary>
    private static ThermalReading? SelectBest(IEnumerable<ThermalReading> readings, Func<ThermalReading, bool> predicate)
    {
        return readings.Where(predicate).OrderByDescending(x => x.ValueC).FirstOrDefault();
    }

    private static void SetMetric(System.Windows.Controls.TextBlock valueText, System.Windows.Controls.TextBlock sourceText, ThermalReading? reading)
    {
        if (reading == null)
        {
            SetUnavailableMetric(valueText, sourceText, "Sensor bu cihazda ADB'ye acik degil");
            return;
        }

        valueText.Text = Format(reading.ValueC) + " C";
        // Red from 80 degrees, amber from 65, otherwise the default colour.
        valueText.Foreground = reading.ValueC >= 80 ? BrushFrom("#F87171") :
            reading.ValueC >= 65 ? BrushFrom("#FBBF24") : BrushFrom("#E5F9FF");
        sourceText.Text = reading.Source;
    }

    private static void SetUnavailableMetric(System.Windows.Controls.TextBlock valueText, System.Windows.Controls.TextBlock sourceText, string reason)
    {
        valueText.Text = "OS-Kilitli/Yok";
        valueText.Foreground = BrushFrom("#94A3B8");
        sourceText.Text = reason;
    }

    /// <summary>
    /// A raw reading always wins. An estimate is shown only when positive, because 0 means no
    /// candidates were found; otherwise the slot reads as unavailable with the given reason.
    /// </summary>
    private static void SetMetricOrEstimate(
        System.Windows.Controls.TextBlock valueText,
        System.Windows.Controls.TextBlock sourceText,
        ThermalReading? reading,
        EstimatedCpuReading estimate,
        string noRawReason)
    {
        if (reading != null)
        {
            SetMetric(valueText, sourceText, reading);
            return;
        }

        if (estimate.ValueC > 0)
        {
            valueText.Text = "Tahmini " + FormatLive(estimate.ValueC) + " C";
            // Estimate colours step at 85, 70 and 55.
            valueText.Foreground = estimate.ValueC >= 85 ? BrushFrom("#F87171") :
                estimate.ValueC >= 70 ? BrushFrom("#FB923C") :
                estimate.ValueC >= 55 ? BrushFrom("#FBBF24") : BrushFrom("#E5F9FF");
            sourceText.Text = noRawReason + " | " + estimate.Source;
            return;
        }

        SetUnavailableMetric(valueText, sourceText, noRawReason);
    }

    private void SetEstimatedCpuMetric(EstimatedCpuReading estimate)
    {
        txtEstimatedCpuTemp.Text = FormatLive(estimate.ValueC) + " C";
        // Same steps as the secondary estimates, but the lowest one is at 58.
        txtEstimatedCpuTemp.Foreground = estimate.ValueC >= 85 ? BrushFrom("#F87171") :
            estimate.ValueC >= 70 ? BrushFrom("#FB923C") :
            estimate.ValueC >= 58 ? BrushFrom("#FBBF24") : BrushFrom("#E5F9FF");
        txtEstimatedCpuSource.Text = estimate.Source;
    }

    /// <summary>
    /// A raw CPU value is returned unclamped. Otherwise the largest candidate wins and is clamped
    /// to 30..105. Example at status 1 with skin 38 and battery 33: candidates 44 (skin+6), 41
    /// (hotspot 38+3), 39 (battery+6) and floor 42, so 44 wins.
    /// </summary>
    private static EstimatedCpuReading EstimateCpu(ThermalReading? cpu, ThermalReading? skin, ThermalReading? battery, ThermalReading? hotspot, int thermalStatus)
    {
        if (cpu != null)
            return new EstimatedCpuReading(cpu.ValueC, "RAW mevcut: " + cpu.Source);

        var candidates = new List<(float Value, string Source)>();
        if (skin != null)
            candidates.Add((skin.ValueC + 6f, "SKIN/Govde + model"));
        // A battery hotspot is skipped here because the battery already has its own candidate.
        if (hotspot != null && !IsBattery(hotspot))
            candidates.Add((hotspot.ValueC + 3f, "Hotspot + model: " + hotspot.Name));
        if (battery != null)
            candidates.Add((battery.ValueC + BatteryOffsetForStatus(thermalStatus), "Batarya + thermal model"));

        // Unknown status gives a floor of 0, so no floor candidate is added.
        var floor = CpuFloorForThermalStatus(thermalStatus);
        if (floor > 0)
            candidates.Add((floor, "Thermal status taban: " + ThermalStatusLabel(thermalStatus)));

        if (candidates.Count == 0)
            return new EstimatedCpuReading(0, "Tahmin icin yeterli veri yok");

        var estimate = candidates.OrderByDescending(x => x.Value).First();
        return new EstimatedCpuReading(
            Math.Clamp(estimate.Value, 30, 105),
            "TAHMINI - " + estimate.Source);
    }

    /// <summary>
    /// Same pattern as EstimateCpu, plus a CPU-derived candidate, a hotspot+4 candidate for GPU
    /// labels only, and a load bonus added after the maximum is chosen, before clamping to
    /// min..max.
    /// </summary>
    private static EstimatedCpuReading EstimateSecondary(
        string label,
        ThermalReading? raw,
        ThermalReading? skin,
        ThermalReading? battery,
        ThermalReading? hotspot,
        EstimatedCpuReading estimatedCpu,
        int thermalStatus,
        float batteryOffset,
        float skinOffset,
        float cpuOffset,
        float statusFloor,
        float loadDelta,
        float min,
        float max)
    {
        if (raw != null)
            return new EstimatedCpuReading(raw.ValueC, "RAW mevcut: " + raw.Source);

        var candidates = new List<(float Value, string Source)>();
        if (battery != null)
            candidates.Add((battery.ValueC + batteryOffset, "Batarya + " + label + " model"));
        if (skin != null)
            candidates.Add((skin.ValueC + skinOffset, "SKIN/Govde + " + label + " model"));
        // estimatedCpu may itself be a raw CPU reading, so a real CPU value can drive these
        // estimates.
        if (estimatedCpu.ValueC > 0)
            candidates.Add((estimatedCpu.ValueC + cpuOffset, "CPU tahmini + " + label + " model"));
        if (label.Contains("GPU", StringComparison.OrdinalIgnoreCase) && hotspot != null && !IsBattery(hotspot))
            candidates.Add((hotspot.ValueC + 4, "Hotspot + GPU model: " + hotspot.Name));
        if (statusFloor > 0)
            candidates.Add((statusFloor, "Thermal status taban: " + ThermalStatusLabel(thermalStatus)));

        if (candidates.Count == 0)
            return new EstimatedCpuReading(0, "Tahmin icin yeterli veri yok");

        var estimate = candidates.OrderByDescending(x => x.Value).First();
        // GPU example at status 1 after 2 minutes: candidates 45 (battery 33+12), 46 (skin 38+8),
        // 40 (CPU 44-4), 42 (hotspot 38+4) and floor 40; 46 plus load 2.4 gives 48.4.
        var value = Math.Clamp(estimate.Value + Math.Max(0, loadDelta), min, max);
        var source = "TAHMINI - " + estimate.Source;
        if (loadDelta > 0)
            source += " + izleme yuku " + Format(loadDelta) + " C";

        return new EstimatedCpuReading(value, source);
    }

    /// <summary>
    /// Grows linearly with minutes since start, plus a boost from status 2 up, capped at 4, 3.5 and
    /// 3 degrees for GPU, RAM and UFS. RAM at 1 minute and status 3 gives 1.05 + 0.56 = 1.61. Any
    /// other label gives 0.
    /// </summary>
    private static float LiveEstimateLoadDelta(string label, float elapsedMinutes, int thermalStatus)
    {
        var key = label.ToUpperInvariant();
        var statusBoost = thermalStatus >= 4 ? 1.2f : thermalStatus >= 3 ? 0.8f : thermalStatus >= 2 ? 0.4f : 0f;
        if (key.Contains("GPU"))
            return Math.Min(4f, (elapsedMinutes * 1.2f) + statusBoost);
        if (key.Contains("RAM"))
            return Math.Min(3.5f, (elapsedMinutes * 1.05f) + (statusBoost * 0.7f));
        if (key.Contains("UFS"))
            return Math.Min(3f, (elapsedMinutes * 0.95f) + (statusBoost * 0.6f));
        return 0;
    }

    /// <summary>
    /// Unknown status (-1) uses the same offset as status 0, and every status from 4 up uses 22.
    /// </summary>
    private static float BatteryOffsetForStatus(int thermalStatus) => thermalStatus switch
    {
        >= 4 => 22,
        3 => 16,
        2 => 10,
        1 => 6,
        0 => 4,
        _ => 4
    };

    /// <summary>
    /// Unknown status maps to 0, which EstimateCpu treats as no floor.
    /// </summary>
    private static float CpuFloorForThermalStatus(int thermalStatus) => thermalStatus switch
    {
        >= 5 => 78,
        4 => 68,
        3 => 58,
        2 => 48,
        1 => 42,
        0 => 36,
        _ => 0
    };

    /// <summary>
    /// Labels are matched by substring: GPU, then RAM; any other label, here "UFS", uses the last
    /// table.
    /// </summary>
    private static float SecondaryFloorForThermalStatus(string label, int thermalStatus)
    {
        var key = label.ToUpperInvariant();
        if (key.Contains("GPU"))
        {
            return thermalStatus switch
            {
                >= 5 => 78,
                4 => 68,
                3 => 58,
                2 => 50,
                1 => 40,
                0 => 34,
                _ => 0
            };
        }

        if (key.Contains("RAM"))
        {
            return thermalStatus switch
            {
                >= 5 => 60,
                4 => 54,
                3 => 49,
                2 => 43,
                1 => 37,
                0 => 32,
                _ => 0
            };
        }

        return thermalStatus switch
        {
            >= 5 => 58,
            4 => 52,
            3 => 47,
            2 => 41,
            1 => 36,
            0 => 32,
            _ => 0
        };
    }

    /// <summary>
    /// Maps status codes 0 through 6 to their names; anything else, including -1, shows N/A.
    /// </summary>
    private static string ThermalStatusLabel(int value) => value switch
    {
        0 => "NONE",
        1 => "LIGHT",
        2 => "MODERATE",
        3 => "SEVERE",
        4 => "CRITICAL",
        5 => "EMERGENCY",
        6 => "SHUTDOWN",
        _ => "N/A"
    };

    /// <summary>
    /// Tiers are checked from most severe down, and the first match wins. A missing reading counts
    /// as 0 through ?? 0. Skin is not part of the critical tier. Example: battery 46 alone skips
    /// critical, which needs 52, and returns the risk tier, which needs 45.
    /// </summary>
    private static (string Text, Brush Color) BuildStatus(ThermalReading? cpu, ThermalReading? skin, ThermalReading? battery, ThermalReading? hotspot, EstimatedCpuReading estimatedCpu, EstimatedCpuReading estimatedGpu)
    {
        // Limited only when no reading exists at all and the CPU estimate is 0, which requires
        // unknown status as well.
        if ((cpu ?? hotspot ?? skin ?? battery) == null && estimatedCpu.ValueC <= 0)
            return ("ISI VERISI KISITLI", BrushFrom("#FBBF24"));
        if ((cpu?.ValueC ?? 0) >= 90 || estimatedCpu.ValueC >= 92 || estimatedGpu.ValueC >= 95 || (battery?.ValueC ?? 0) >= 52 || (hotspot?.ValueC ?? 0) >= 95)
            return ("ISI KRITIK", BrushFrom("#F87171"));
        if ((cpu?.ValueC ?? 0) >= 75 || estimatedCpu.ValueC >= 76 || estimatedGpu.ValueC >= 86 || (skin?.ValueC ?? 0) >= 48 || (battery?.ValueC ?? 0) >= 45 || (hotspot?.ValueC ?? 0) >= 85)
            return ("ISI RISK", BrushFrom("#FB923C"));
        if ((cpu?.ValueC ?? 0) >= 60 || estimatedCpu.ValueC >= 58 || estimatedGpu.ValueC >= 70 || (skin?.ValueC ?? 0) >= 42 || (battery?.ValueC ?? 0) >= 40 || (hotspot?.ValueC ?? 0) >= 70)
            return ("ISI TAKIP", BrushFrom("#FBBF24"));
        return ("ISI NORMAL", BrushFrom("#22C55E"));
    }

    /// <summary>
    /// Lists at most the 40 hottest parsed readings, then exit codes and the trimmed raw outputs;
    /// battery output appears only through its exit code and the parsed BAT readings.
    /// </summary>
    private static string BuildRawEvidence(ThermalSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Parsed sensors:");
        sb.AppendLine("Thermal status: " + ThermalStatusLabel(snapshot.ThermalStatus) + " (" + snapshot.ThermalStatus + ")");
        foreach (var item in snapshot.Readings.OrderByDescending(x => x.ValueC).Take(40))
            sb.AppendLine($"{item.Name} | type {item.Type} | {Format(item.ValueC)} C | {item.Source}");

        sb.AppendLine();
        sb.AppendLine($"Exit codes: thermal={snapshot.ThermalExitCode}, battery={snapshot.BatteryExitCode}, sysfs={snapshot.SysfsExitCode}, direct={snapshot.DirectExitCode}");
        sb.AppendLine();
        sb.AppendLine("thermalservice:");
        sb.AppendLine(TrimForDisplay(snapshot.ThermalOutput));
        sb.AppendLine();
        sb.AppendLine("sysfs:");
        sb.AppendLine(TrimForDisplay(snapshot.SysfsOutput));
        sb.AppendLine();
        sb.AppendLine("direct paths:");
        sb.AppendLine(TrimForDisplay(snapshot.DirectOutput));

        return sb.ToString();
    }

    /// <summary>
    /// True only if some GPU-related path text appears and "Permission denied" appears anywhere in
    /// the combined text, not necessarily on the same line.
    /// </summary>
    private static bool HasGpuPermissionDenied(ThermalSnapshot snapshot)
    {
        var combined = (snapshot.DirectOutput ?? string.Empty) + "\n" + (snapshot.SysfsOutput ?? string.Empty);
        return combined.Contains("10080000.G3D", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("10300000.mali", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("kgsl", StringComparison.OrdinalIgnoreCase) ||
            combined.Contains("gpu_temp", StringComparison.OrdinalIgnoreCase)
            ? combined.Contains("Permission denied", StringComparison.OrdinalIgnoreCase)
            : false;
    }

    /// <summary>
    /// Caps each block at 6000 characters and adds a "..." line when it cuts.
    /// </summary>
    private static string TrimForDisplay(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "N/A";
        return value.Length > 6000 ? value[..6000].Trim() + Environment.NewLine + "..." : value.Trim();
    }

    /// <summary>
    /// The exact "ap" check avoids matching names that merely contain those letters; the other
    /// checks are substring matches on the lowercased name.
    /// </summary>
    private static bool IsCpu(ThermalReading r)
    {
        var name = Normalize(r.Name);
        return r.Type == (int)ReadingType.Cpu || name == "ap" || name.Contains("cpu") || name.Contains("soc") ||
               name.Contains("cluster") || name.Contains("little") || name.Contains("big") || name.Contains("prime");
    }

    private static bool IsGpu(ThermalReading r)
    {
        var name = Normalize(r.Name);
        return r.Type == (int)ReadingType.Gpu || name.Contains("gpu") || name.Contains("mali") || name.Contains("adreno") ||
               name.Contains("kgsl") || name.Contains("g3d") || name.Contains("gfx");
    }

    private static bool IsMemory(ThermalReading r)
    {
        var name = Normalize(r.Name);
        return name.Contains("ddr") || name.Contains("dram") || name.Contains("lpddr") || name.Contains("memory") ||
               name.Contains("ram") || name.Contains("mif");
    }

    private static bool IsStorage(ThermalReading r)
    {
        var name = Normalize(r.Name);
        return name.Contains("ufs") || name.Contains("emmc") || name.Contains("mmc") || name.Contains("storage") ||
               name.Contains("flash") || name.Contains("nand");
    }

    private static bool IsSkin(ThermalReading r)
    {
        var name = Normalize(r.Name);
        // "pa" is likewise an exact match, while "pmic" and the others are substrings.
        return r.Type == (int)ReadingType.Skin || name.Contains("skin") || name.Contains("case") || name.Contains("board") ||
               name.Contains("surface") || name == "pa" || name.Contains("pmic");
    }

    private static bool IsBattery(ThermalReading r)
    {
        var name = Normalize(r.Name);
        return r.Type == (int)ReadingType.Battery || name.Contains("battery") || name.Contains("batt") || name.Contains("mainbat") || name == "bat";
    }

    /// <summary>
    /// The first matching category wins, so a reading that matches both CPU and GPU is labelled
    /// CPU/AP.
    /// </summary>
    private static string FriendlyName(ThermalReading reading)
    {
        if (IsCpu(reading))
            return "CPU/AP";
        if (IsGpu(reading))
            return "GPU";
        if (IsMemory(reading))
            return "RAM/DDR";
        if (IsStorage(reading))
            return "UFS/eMMC";
        if (IsSkin(reading))
            return "Govde/SKIN";
        if (IsBattery(reading))
            return "Batarya";
        return reading.Name;
    }

    /// <summary>
    /// Null-safe, trimmed and lowercased, so the category checks ignore case and padding.
    /// </summary>
    private static string Normalize(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();
    /// <summary>
    /// One decimal for raw values; FormatLive uses two for estimates. Both use invariant culture,
    /// so the decimal separator is always a dot.
    /// </summary>
    private static string Format(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);
    private static string FormatLive(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a new brush from a hex colour string on every call.
    /// </summary>
    private static SolidColorBrush BrushFrom(string color) => new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Carries the raw outputs alongside the readings for the evidence text and the GPU permission
    /// check.
    /// </summary>
    private sealed record ThermalSnapshot(
        IReadOnlyList<ThermalReading> Readings,
        int ThermalStatus,
        int ThermalExitCode,
        int BatteryExitCode,
        int SysfsExitCode,
        int DirectExitCode,
        string ThermalOutput,
        string BatteryOutput,
        string SysfsOutput,
        string DirectOutput);

    /// <summary>
    /// ValueC is already in degrees Celsius; Type is -1 for sysfs readings; Source starts with the
    /// parser that produced the reading.
    /// </summary>
    private sealed record ThermalReading(float ValueC, string Name, int Type, string Source);

    // mType values of Android's thermal service (Temperature.TYPE_*).
    private enum ReadingType { Cpu = 0, Gpu = 1, Battery = 2, Skin = 3 }

    /// <summary>
    /// Used for every estimate, not only CPU; ValueC of 0 means no estimate could be made.
    /// </summary>
    private sealed record EstimatedCpuReading(float ValueC, string Source);
}
