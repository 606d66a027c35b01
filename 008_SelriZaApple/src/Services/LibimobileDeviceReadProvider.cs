/*
 * Reads identity, diagnostics, battery and storage data from a connected iOS device by running
 * libimobiledevice command-line tools through one AppleCliToolRunner, and packages each read as an
 * AppleProviderReadResult. TryReadBasicInfoAsync finds the device and supplies the UDID that the
 * other three reads take as input. Every read appends each command it ran to RawCommands and keeps
 * the combined text output in a read-specific raw field. It also copies the key/value pairs the
 * runner parses into ParsedFields. Outcomes are reported through Success, FailureStage and a
 * Turkish ErrorMessage on the result.
 */
using System.Globalization;
using SelriZa.Apple.Interfaces;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class LibimobileDeviceReadProvider : IAppleReadProvider
{
    /// <summary>
    /// One runner instance serves every read. Command execution, trust-error detection and output
    /// parsing all go through it.
    /// </summary>
    private readonly AppleCliToolRunner _toolRunner = new();

    public string ProviderName => "libimobiledevice";

    /// <summary>
    /// Runs in stages: list devices, take a UDID, read lockdown info with ideviceinfo, check that
    /// the output is real, validate pairing, then parse. Each early return leaves Success false,
    /// and FailureStage names the stage where the read stopped.
    /// </summary>
    public async Task<AppleProviderReadResult> TryReadBasicInfoAsync(CancellationToken ct)
    {
        var result = CreateResult();

        var listResult = await _toolRunner.RunReadOnlyCommandAsync("idevice_id", "-l", ct, 5000);
        result.RawCommands.Add(listResult.ToRawCommand());
        var lines = SplitLines(listResult.Output);
        // When the short "-l" flag yields no usable lines, the long "--list" form is tried. Both
        // attempts stay in RawCommands.
        if (lines.Count == 0)
        {
            var altList = await _toolRunner.RunReadOnlyCommandAsync("idevice_id", "--list", ct, 5000);
            result.RawCommands.Add(altList.ToRawCommand());
            lines = SplitLines(altList.Output);
        }

        // No UDID from either form means no device, so the read stops with DeviceFound false.
        if (lines.Count == 0)
        {
            result.Success = false;
            result.DeviceFound = false;
            result.FailureStage = "LibimobileDeviceNoDevice";
            result.ErrorMessage = "libimobiledevice cihazı görmedi.";
            return result;
        }

        result.DeviceFound = true;
        // With several devices connected, only the first listed UDID is used.
        result.Udid = lines[0];

        // The UDID is quoted so it reaches the tool as a single argument.
        var infoCommand = $"-u {Quote(result.Udid)}";
        var infoRun = await _toolRunner.RunReadOnlyCommandAsync("ideviceinfo", infoCommand, ct, 8000);
        result.RawCommands.Add(infoRun.ToRawCommand());
        result.BasicInfoRaw = infoRun.Output;
        // The output is judged by its content, not by the command's success flag. If too few known
        // keys appear, the read is treated as failed even if the tool exited cleanly.
        if (!LooksLikeRealDeviceInfo(infoRun.Output))
        {
            result.Success = false;
            // Output, error and raw stderr are concatenated so trust wording in any stream is
            // caught. If none is found, the stage is LockdownReadFailed.
            var isTrust = _toolRunner.LooksLikeTrustError($"{infoRun.Output} {infoRun.Error} {infoRun.RawStdErr}");
            result.FailureStage = isTrust ? "TrustRequired" : "LockdownReadFailed";
            result.ErrorMessage = string.IsNullOrWhiteSpace(infoRun.Error)
                ? "ideviceinfo cihaz bilgilerini okuyamadi."
                : infoRun.Error!;
            return result;
        }

        var pairCheck = await _toolRunner.RunReadOnlyCommandAsync("idevicepair", $"-u {Quote(result.Udid)} validate", ct, 5000);
        result.RawCommands.Add(pairCheck.ToRawCommand());
        // A failed validation stops the read only when it looks like a trust problem. Any other
        // idevicepair failure is ignored, and the read still ends Ready because ideviceinfo
        // already returned device data.
        if (!pairCheck.Success)
        {
            var isTrust = _toolRunner.LooksLikeTrustError($"{pairCheck.Output} {pairCheck.Error} {pairCheck.RawStdErr}");
            if (isTrust)
            {
                result.Success = false;
                result.FailureStage = "TrustRequired";
                result.ErrorMessage = "Cihazda bu bilgisayara guven izni verilmelidir.";
                return result;
            }
        }

        // Only the ideviceinfo output is parsed. The indexer assignment lets a repeated key
        // overwrite an earlier one instead of throwing.
        var parsed = _toolRunner.ParseStructuredOutput(infoRun.Output);
        foreach (var kv in parsed)
            result.ParsedFields[kv.Key] = kv.Value;

        result.Success = true;
        result.FailureStage = "Ready";
        return result;
    }

    /// <summary>
    /// The six commands run one after another, each awaited before the next starts. A failing
    /// command does not stop the ones after it.
    /// </summary>
    public async Task<AppleProviderReadResult> TryReadDiagnosticsAsync(string udid, CancellationToken ct)
    {
        var result = CreateResult(udid);

        var diagAll = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} diagnostics All", ct, 10000);
        var gestalt = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} mobilegestalt \"ProductType\" \"ProductVersion\" \"BuildVersion\" \"SerialNumber\" \"UniqueDeviceID\" \"InternationalMobileEquipmentIdentity\" \"MobileEquipmentIdentifier\" \"RegionInfo\" \"BasebandVersion\" \"WiFiAddress\" \"BluetoothAddress\" \"DeviceName\" \"BatteryCurrentCapacity\" \"BatteryIsCharging\" \"ExternalConnected\" \"TotalDiskCapacity\" \"TotalSystemAvailable\" \"TotalSystemCapacity\" \"PearlCameraCapability\" \"PearlIDCapability\" \"ProximitySensorCalibration\" \"ProximitySensorCapability\" \"FrontFacingCameraCapability\" \"RearFacingCameraCapability\" \"RearFacingCameraModuleSerialNumber\" \"WirelessBoardSerialNumber\" \"BatterySerialNumber\" \"NominalChargeCapacity\" \"FullChargeCapacity\"", ct, 10000);
        var ioreg = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} ioreg IOService", ct, 10000);
        var ioregDeviceTree = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} ioreg IODeviceTree", ct, 10000);
        var spuHid = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} ioregentry AppleSPUHIDInterface", ct, 6000);
        var stockholm = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} ioregentry AppleStockholmControl", ct, 6000);
        // Commands are recorded in the order they ran, after all of them have finished.
        result.RawCommands.Add(diagAll.ToRawCommand());
        result.RawCommands.Add(gestalt.ToRawCommand());
        result.RawCommands.Add(ioreg.ToRawCommand());
        result.RawCommands.Add(ioregDeviceTree.ToRawCommand());
        result.RawCommands.Add(spuHid.ToRawCommand());
        result.RawCommands.Add(stockholm.ToRawCommand());

        // Blank outputs are dropped before joining, so no empty sections or stray blank-line
        // separators appear. The remaining outputs are separated by one blank line.
        result.DiagnosticsRaw = string.Join(
            Environment.NewLine + Environment.NewLine,
            new[] { diagAll.Output, gestalt.Output, ioreg.Output, ioregDeviceTree.Output, spuHid.Output, stockholm.Output }.Where(v => !string.IsNullOrWhiteSpace(v)));

        // The runner merges all six outputs into one set of pairs. How duplicate keys across
        // outputs are resolved is decided there.
        foreach (var kv in _toolRunner.MergeStructuredOutputs(diagAll.Output, gestalt.Output, ioreg.Output, ioregDeviceTree.Output, spuHid.Output, stockholm.Output))
            result.ParsedFields[kv.Key] = kv.Value;

        // Success means at least one command produced non-blank output, even if the others failed.
        // DeviceFound is set true regardless, since the caller supplied the UDID.
        result.Success = !string.IsNullOrWhiteSpace(result.DiagnosticsRaw);
        result.DeviceFound = true;
        result.FailureStage = result.Success ? "Ready" : "LockdownReadFailed";
        // Takes the first non-blank error in the order the commands ran, trimmed. The literal last
        // argument is the fallback when no command reported an error.
        result.ErrorMessage = result.Success ? string.Empty : FirstNonEmpty(diagAll.Error, gestalt.Error, ioreg.Error, ioregDeviceTree.Error, spuHid.Error, stockholm.Error, "Diagnostics okunamadi.");
        return result;
    }

    /// <summary>
    /// Follows the diagnostics pattern with five battery sources: the GasGauge diagnostics, the
    /// battery lockdown domain, battery gestalt keys, and two battery ioreg entries.
    /// </summary>
    public async Task<AppleProviderReadResult> TryReadBatteryAsync(string udid, CancellationToken ct)
    {
        var result = CreateResult(udid);
        var gasGauge = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} diagnostics GasGauge", ct, 10000);
        var batteryDomain = await _toolRunner.RunReadOnlyCommandAsync("ideviceinfo", $"-u {Quote(udid)} -q \"com.apple.mobile.battery\"", ct, 6000);
        var gestalt = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} mobilegestalt \"BatteryCurrentCapacity\" \"BatteryIsCharging\" \"ExternalConnected\" \"BatterySerialNumber\" \"NominalChargeCapacity\" \"FullChargeCapacity\" \"AppleRawMaxCapacity\" \"DeviceName\"", ct, 8000);
        var smart = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} ioregentry AppleSmartBattery", ct, 10000);
        var auth = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} ioregentry AppleBatteryAuth", ct, 6000);
        result.RawCommands.Add(gasGauge.ToRawCommand());
        result.RawCommands.Add(batteryDomain.ToRawCommand());
        result.RawCommands.Add(gestalt.ToRawCommand());
        result.RawCommands.Add(smart.ToRawCommand());
        result.RawCommands.Add(auth.ToRawCommand());

        result.BatteryRaw = string.Join(
            Environment.NewLine + Environment.NewLine,
            new[] { gasGauge.Output, batteryDomain.Output, gestalt.Output, smart.Output, auth.Output }.Where(v => !string.IsNullOrWhiteSpace(v)));

        foreach (var kv in _toolRunner.MergeStructuredOutputs(gasGauge.Output, batteryDomain.Output, gestalt.Output, smart.Output, auth.Output))
            result.ParsedFields[kv.Key] = kv.Value;

        // Succeeds when any of the five sources returned non-blank text.
        result.Success = !string.IsNullOrWhiteSpace(result.BatteryRaw);
        result.DeviceFound = true;
        result.FailureStage = result.Success ? "Ready" : "LockdownReadFailed";
        result.ErrorMessage = result.Success ? string.Empty : FirstNonEmpty(gasGauge.Error, batteryDomain.Error, gestalt.Error, smart.Error, auth.Error, "Batarya bilgisi okunamadi.");
        return result;
    }

    /// <summary>
    /// Follows the same pattern with storage sources: NAND diagnostics, the disk_usage lockdown
    /// domain, capacity gestalt keys and two ioreg reads.
    /// </summary>
    public async Task<AppleProviderReadResult> TryReadStorageAsync(string udid, CancellationToken ct)
    {
        var result = CreateResult(udid);
        var nand = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} diagnostics NAND", ct, 10000);
        var disk = await _toolRunner.RunReadOnlyCommandAsync("ideviceinfo", $"-u {Quote(udid)} -q \"com.apple.disk_usage\"", ct, 8000);
        var gestalt = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} mobilegestalt \"TotalDiskCapacity\" \"TotalSystemAvailable\" \"TotalSystemCapacity\" \"DeviceName\"", ct, 8000);
        var ioreg = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} ioregentry AppleDiagnosticDataAccessReadOnly", ct, 8000);
        var deviceTree = await _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", $"-u {Quote(udid)} ioreg IODeviceTree", ct, 10000);
        result.RawCommands.Add(nand.ToRawCommand());
        result.RawCommands.Add(disk.ToRawCommand());
        result.RawCommands.Add(gestalt.ToRawCommand());
        result.RawCommands.Add(ioreg.ToRawCommand());
        result.RawCommands.Add(deviceTree.ToRawCommand());

        result.StorageRaw = string.Join(
            Environment.NewLine + Environment.NewLine,
            new[] { nand.Output, disk.Output, gestalt.Output, ioreg.Output, deviceTree.Output }.Where(v => !string.IsNullOrWhiteSpace(v)));

        foreach (var kv in _toolRunner.MergeStructuredOutputs(nand.Output, disk.Output, gestalt.Output, ioreg.Output, deviceTree.Output))
            result.ParsedFields[kv.Key] = kv.Value;

        // As in the other reads, one non-blank output is enough for Ready.
        result.Success = !string.IsNullOrWhiteSpace(result.StorageRaw);
        result.DeviceFound = true;
        result.FailureStage = result.Success ? "Ready" : "LockdownReadFailed";
        result.ErrorMessage = result.Success ? string.Empty : FirstNonEmpty(nand.Error, disk.Error, gestalt.Error, ioreg.Error, deviceTree.Error, "Disk bilgisi okunamadi.");
        return result;
    }

    /// <summary>
    /// The UDID defaults to an empty string for the basic-info read, which fills it in once a
    /// device is listed.
    /// </summary>
    private AppleProviderReadResult CreateResult(string udid = "") => new()
    {
        ProviderName = ProviderName,
        Udid = udid
    };

    /// <summary>
    /// Splitting on both CR and LF handles either line ending. For CRLF, the empty piece between
    /// the two characters is removed, and the remaining entries are trimmed. For example, "abc\r\n
    /// def \n" gives ["abc", "def"].
    /// </summary>
    private static List<string> SplitLines(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return new List<string>();

        return output
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Trim())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();
    }

    /// <summary>
    /// Counts how many of six identity keys occur as case-insensitive substrings and needs at least
    /// three. Output with ProductType, ProductVersion and DeviceName scores 3 and passes. An error
    /// text mentioning only SerialNumber scores 1 and fails.
    /// </summary>
    private static bool LooksLikeRealDeviceInfo(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return false;

        var score = 0;
        if (output.Contains("ProductType", StringComparison.OrdinalIgnoreCase)) score++;
        if (output.Contains("ProductVersion", StringComparison.OrdinalIgnoreCase)) score++;
        if (output.Contains("SerialNumber", StringComparison.OrdinalIgnoreCase)) score++;
        if (output.Contains("UniqueDeviceID", StringComparison.OrdinalIgnoreCase)) score++;
        if (output.Contains("DeviceName", StringComparison.OrdinalIgnoreCase)) score++;
        if (output.Contains("BuildVersion", StringComparison.OrdinalIgnoreCase)) score++;

        return score >= 3;
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes embedded quotes with a backslash, so ab"c
    /// becomes "ab\"c".
    /// </summary>
    private static string Quote(string value) => $"\"{value.Replace("\"", "\\\"")}\"";

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or string.Empty if there is
    /// none. Callers pass a literal message last, so they always get some text.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return string.Empty;
    }
}
