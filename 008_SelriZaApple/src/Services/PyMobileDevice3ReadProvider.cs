/*
 * Reads basic, diagnostics, battery and storage data from an iOS device by running the
 * pymobiledevice3 command-line tool through AppleCliToolRunner. Each public read first finds a
 * runnable command under the tools root, then runs a fixed list of subcommands one after another,
 * each with its own millisecond timeout. Every run is recorded in RawCommands, non-empty outputs
 * are joined into labelled raw text, and structured output is merged into ParsedFields. Last, the
 * read sets Success, DeviceFound, FailureStage and ErrorMessage. Only the basic-info read probes
 * whether the tool is present and checks that the output really describes a device. The other
 * three count any non-empty output as success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.Apple.Interfaces;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class PyMobileDevice3ReadProvider : IAppleReadProvider
{
    private readonly AppleCliToolRunner _toolRunner = new();
    /// <summary>
    /// LooksLikeRealDeviceInfo scores output against these names. At least 3 of the 14 must appear
    /// for it to count as real device info.
    /// </summary>
    private static readonly string[] BasicInfoKeys =
    {
        "ProductType","ProductVersion","BuildVersion","SerialNumber","UniqueDeviceID","DeviceName",
        "ModelNumber","RegionInfo","BasebandVersion","WiFiAddress","BluetoothAddress","CPUArchitecture",
        "InternationalMobileEquipmentIdentity","MobileEquipmentIdentifier"
    };

    /// <summary>
    /// Sent to the MobileGestalt query as one "--keys" option per name.
    /// </summary>
    private static readonly string[] DiagnosticsKeys =
    {
        "ProductType","ProductVersion","BuildVersion","SerialNumber","UniqueDeviceID","DeviceName",
        "DeviceClass","HardwareModel","CPUArchitecture","PearlCameraCapability","PearlIDCapability",
        "ProximitySensorCalibration","ProximitySensorCapability","FrontFacingCameraCapability",
        "RearFacingCameraCapability","RearFacingCameraModuleSerialNumber","WirelessBoardSerialNumber",
        "BatterySerialNumber","WiFiAddress","BluetoothAddress","BasebandVersion"
    };

    private static readonly string[] BatteryKeys =
    {
        "BatteryCurrentCapacity","BatteryIsCharging","BatteryIsFullyCharged","BatterySerialNumber",
        "DesignCapacity","NominalChargeCapacity","FullChargeCapacity","AppleRawMaxCapacity",
        "Temperature","Voltage","InstantAmperage","ExternalConnected"
    };

    private static readonly string[] StorageKeys =
    {
        "TotalDiskCapacity","TotalSystemAvailable","TotalSystemCapacity","PartitionType","NandControllerUID"
    };

    public string ProviderName => "pymobiledevice3";

    /// <summary>
    /// Returns a failed result with FailureStage "PyMobileDevice3Missing" when no command can be
    /// resolved or the help probe throws. Otherwise it lists usbmux devices, reads lockdown info
    /// and takes the UDID from the parsed fields.
    /// </summary>
    public async Task<AppleProviderReadResult> TryReadBasicInfoAsync(CancellationToken ct)
    {
        var result = CreateResult();
        if (!TryResolveCommand(out var executablePath, out var baseArguments, out var workingDirectory))
        {
            result.FailureStage = "PyMobileDevice3Missing";
            result.ErrorMessage = "Fallback provider bulunamadi.";
            return result;
        }

        // Only ExceptionMessage decides that the tool is missing. A probe that starts but prints
        // errors or exits non-zero still lets the read go on.
        var providerProbe = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " lockdown --help", 4000, ct, ProviderName, workingDirectory);
        result.RawCommands.Add(providerProbe.ToRawCommand());
        if (!string.IsNullOrWhiteSpace(providerProbe.ExceptionMessage))
        {
            result.FailureStage = "PyMobileDevice3Missing";
            result.ErrorMessage = FirstNonEmpty(providerProbe.Error, "Fallback provider bulunamadi.");
            return result;
        }

        // The two commands run one after the other. The worst case is about 13 seconds before
        // cancellation.
        var usbmuxList = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " usbmux list", 5000, ct, ProviderName, workingDirectory);
        var lockdownInfo = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " lockdown info", 8000, ct, ProviderName, workingDirectory);
        result.RawCommands.Add(usbmuxList.ToRawCommand());
        result.RawCommands.Add(lockdownInfo.ToRawCommand());
        result.BasicInfoRaw = lockdownInfo.Output;

        // Each merged pair overwrites any existing key of the same name in ParsedFields.
        foreach (var kv in _toolRunner.MergeStructuredOutputs(usbmuxList.Output, lockdownInfo.Output))
            result.ParsedFields[kv.Key] = kv.Value;

        // Either a non-empty usbmux listing or at least three recognisable lockdown keys is enough
        // to mark the device as found.
        result.DeviceFound = UsbMuxShowsDevice(usbmuxList.Output) || LooksLikeRealDeviceInfo(lockdownInfo.Output, result.ParsedFields);
        // Replaces the empty UDID set by CreateResult. The first non-blank candidate in this order
        // wins and comes back trimmed.
        result.Udid = FirstNonEmpty(
            GetValue(result.ParsedFields, "UniqueDeviceID"),
            GetValue(result.ParsedFields, "UniqueDeviceId"),
            GetValue(result.ParsedFields, "Item0.serial"),
            GetValue(result.ParsedFields, "serial"));

        // Returns early only when no device was found and the combined text has a known no-device
        // phrase. Without such a phrase the read falls through and ends as TrustRequired or
        // LockdownReadFailed instead.
        if (!result.DeviceFound)
        {
            var combined = $"{usbmuxList.Output} {usbmuxList.Error} {lockdownInfo.Output} {lockdownInfo.Error}";
            if (DetectNoDevice(combined))
            {
                result.FailureStage = "PyMobileDevice3NoDevice";
                result.ErrorMessage = FirstNonEmpty(lockdownInfo.Error, "Fallback provider cihazdan veri alamadi.");
                return result;
            }
        }

        // Success is judged on the lockdown output alone. A device seen only in the usbmux listing
        // still fails here when fewer than three basic keys show up.
        result.Success = LooksLikeRealDeviceInfo(lockdownInfo.Output, result.ParsedFields);
        // On failure, trust-related wording in the output, error or raw stderr gives
        // "TrustRequired". Anything else gives "LockdownReadFailed".
        result.FailureStage = result.Success
            ? "Ready"
            : (_toolRunner.LooksLikeTrustError($"{lockdownInfo.Output} {lockdownInfo.Error} {lockdownInfo.RawStdErr}") ? "TrustRequired" : "LockdownReadFailed");
        result.ErrorMessage = result.Success
            ? string.Empty
            : FirstNonEmpty(lockdownInfo.Error, lockdownInfo.RawStdErr, "Fallback provider temel cihaz bilgisini okuyamadi.");
        return result;
    }

    /// <summary>
    /// Runs eight diagnostics commands in sequence against the given UDID. Its success depends only
    /// on whether any of the seven data outputs came back non-empty.
    /// </summary>
    public async Task<AppleProviderReadResult> TryReadDiagnosticsAsync(string udid, CancellationToken ct)
    {
        var result = CreateResult(udid);
        if (!TryResolveCommand(out var executablePath, out var baseArguments, out var workingDirectory))
        {
            result.FailureStage = "PyMobileDevice3Missing";
            result.ErrorMessage = "Fallback provider bulunamadi.";
            return result;
        }

        // The help output is only recorded in RawCommands. Nothing else here reads it.
        var diagnosticsHelp = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics --help", 4000, ct, ProviderName, workingDirectory);
        var diagnosticsInfo = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics info --udid " + Quote(udid), 10000, ct, ProviderName, workingDirectory);
        var ioregIo = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --plane IOService", 10000, ct, ProviderName, workingDirectory);
        var ioregTree = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --plane IODeviceTree", 10000, ct, ProviderName, workingDirectory);
        var ioregSpuHid = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --ioclass AppleSPUHIDInterface", 6000, ct, ProviderName, workingDirectory);
        var ioregSpuApp = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --ioclass AppleSPUAppInterface", 6000, ct, ProviderName, workingDirectory);
        var ioregStockholm = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --name AppleStockholmControl", 6000, ct, ProviderName, workingDirectory);
        // The key list expands to "--keys "ProductType" --keys "ProductVersion" ..." with one
        // quoted option per name.
        var mg = await _toolRunner.RunCommandAsync(executablePath, $"{baseArguments} diagnostics mg --udid {Quote(udid)} {BuildRepeatedOptionArgs("--keys", DiagnosticsKeys)}", 6000, ct, ProviderName, workingDirectory);

        result.RawCommands.Add(diagnosticsHelp.ToRawCommand());
        result.RawCommands.Add(diagnosticsInfo.ToRawCommand());
        result.RawCommands.Add(ioregIo.ToRawCommand());
        result.RawCommands.Add(ioregTree.ToRawCommand());
        result.RawCommands.Add(ioregSpuHid.ToRawCommand());
        result.RawCommands.Add(ioregSpuApp.ToRawCommand());
        result.RawCommands.Add(ioregStockholm.ToRawCommand());
        result.RawCommands.Add(mg.ToRawCommand());

        // Each output becomes a "[Title]" block. Blocks are separated by a blank line, and empty
        // outputs are dropped, so a missing section leaves no empty heading.
        result.DiagnosticsRaw = string.Join(
            Environment.NewLine + Environment.NewLine,
            new[]
            {
                BuildNamedSection("DiagnosticsInfo", diagnosticsInfo.Output),
                BuildNamedSection("IORegistry.IOService", ioregIo.Output),
                BuildNamedSection("IORegistry.IODeviceTree", ioregTree.Output),
                BuildNamedSection("IORegistry.AppleSPUHIDInterface", ioregSpuHid.Output),
                BuildNamedSection("IORegistry.AppleSPUAppInterface", ioregSpuApp.Output),
                BuildNamedSection("IORegistry.AppleStockholmControl", ioregStockholm.Output),
                BuildNamedSection("MobileGestalt", mg.Output)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // All seven outputs are merged in this order and written over ParsedFields key by key.
        foreach (var kv in _toolRunner.MergeStructuredOutputs(diagnosticsInfo.Output, ioregIo.Output, ioregTree.Output, ioregSpuHid.Output, ioregSpuApp.Output, ioregStockholm.Output, mg.Output))
            result.ParsedFields[kv.Key] = kv.Value;

        // A single non-empty section is enough for success, even when every other command failed.
        result.Success = !string.IsNullOrWhiteSpace(result.DiagnosticsRaw);
        // When the read fails, the device still counts as found unless an error text contains a
        // no-device phrase.
        result.DeviceFound = result.Success || !DetectNoDevice($"{diagnosticsInfo.Error} {mg.Error} {ioregIo.Error} {ioregSpuHid.Error} {ioregStockholm.Error}");
        // Every failure is reported as "PyMobileDevice3NoDevice", even when DeviceFound stays
        // true.
        result.FailureStage = result.Success ? "Ready" : "PyMobileDevice3NoDevice";
        // Reports the first non-blank error in command order, and falls back to a fixed message
        // when all are blank.
        result.ErrorMessage = result.Success
            ? string.Empty
            : FirstNonEmpty(diagnosticsInfo.Error, ioregIo.Error, ioregTree.Error, ioregSpuHid.Error, ioregSpuApp.Error, ioregStockholm.Error, mg.Error, "Fallback diagnostics okunamadi.");
        return result;
    }

    /// <summary>
    /// Reads the battery through four sources: the diagnostics battery query, the lockdown battery
    /// domain, and the AppleSmartBattery and AppleBatteryAuth registry entries. Success and failure
    /// follow the same rules as the diagnostics read.
    /// </summary>
    public async Task<AppleProviderReadResult> TryReadBatteryAsync(string udid, CancellationToken ct)
    {
        var result = CreateResult(udid);
        if (!TryResolveCommand(out var executablePath, out var baseArguments, out var workingDirectory))
        {
            result.FailureStage = "PyMobileDevice3Missing";
            result.ErrorMessage = "Fallback provider bulunamadi.";
            return result;
        }

        var batterySingle = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics battery single --udid " + Quote(udid), 12000, ct, ProviderName, workingDirectory);
        // The domain name goes through Quote like the UDID, so the argument reaches the tool as
        // one quoted token.
        var batteryDomain = await _toolRunner.RunCommandAsync(executablePath, $"{baseArguments} lockdown get --udid {Quote(udid)} --domain {Quote("com.apple.mobile.battery")}", 8000, ct, ProviderName, workingDirectory);
        var smartBattery = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --name AppleSmartBattery", 8000, ct, ProviderName, workingDirectory);
        var batteryAuth = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --name AppleBatteryAuth", 8000, ct, ProviderName, workingDirectory);

        result.RawCommands.Add(batterySingle.ToRawCommand());
        result.RawCommands.Add(batteryDomain.ToRawCommand());
        result.RawCommands.Add(smartBattery.ToRawCommand());
        result.RawCommands.Add(batteryAuth.ToRawCommand());

        result.BatteryRaw = string.Join(
            Environment.NewLine + Environment.NewLine,
            new[]
            {
                BuildNamedSection("Battery.Single", batterySingle.Output),
                BuildNamedSection("Battery.LockdownDomain", batteryDomain.Output),
                BuildNamedSection("IORegistry.AppleSmartBattery", smartBattery.Output),
                BuildNamedSection("IORegistry.AppleBatteryAuth", batteryAuth.Output)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // Merges the outputs in command order, so a key from a later source overwrites the same
        // key from an earlier one.
        foreach (var kv in _toolRunner.MergeStructuredOutputs(batterySingle.Output, batteryDomain.Output, smartBattery.Output, batteryAuth.Output))
            result.ParsedFields[kv.Key] = kv.Value;

        // Success means at least one battery section produced text.
        result.Success = !string.IsNullOrWhiteSpace(result.BatteryRaw);
        result.DeviceFound = result.Success || !DetectNoDevice($"{batterySingle.Error} {batteryDomain.Error} {smartBattery.Error} {batteryAuth.Error}");
        result.FailureStage = result.Success ? "Ready" : "PyMobileDevice3NoDevice";
        result.ErrorMessage = result.Success
            ? string.Empty
            : FirstNonEmpty(batterySingle.Error, batteryDomain.Error, smartBattery.Error, batteryAuth.Error, "Fallback batarya bilgisi okunamadi.");
        return result;
    }

    /// <summary>
    /// Reads disk figures as single keys from the disk_usage lockdown domain, plus two registry
    /// dumps. Each scalar is stored under the key that was asked for.
    /// </summary>
    public async Task<AppleProviderReadResult> TryReadStorageAsync(string udid, CancellationToken ct)
    {
        var result = CreateResult(udid);
        if (!TryResolveCommand(out var executablePath, out var baseArguments, out var workingDirectory))
        {
            result.FailureStage = "PyMobileDevice3Missing";
            result.ErrorMessage = "Fallback provider bulunamadi.";
            return result;
        }

        var totalDisk = await _toolRunner.RunCommandAsync(executablePath, $"{baseArguments} lockdown get --udid {Quote(udid)} --domain {Quote("com.apple.disk_usage")} --key TotalDiskCapacity", 12000, ct, ProviderName, workingDirectory);
        var available = await _toolRunner.RunCommandAsync(executablePath, $"{baseArguments} lockdown get --udid {Quote(udid)} --domain {Quote("com.apple.disk_usage")} --key AmountDataAvailable", 12000, ct, ProviderName, workingDirectory);
        var totalData = await _toolRunner.RunCommandAsync(executablePath, $"{baseArguments} lockdown get --udid {Quote(udid)} --domain {Quote("com.apple.disk_usage")} --key TotalDataCapacity", 12000, ct, ProviderName, workingDirectory);
        var totalSystem = await _toolRunner.RunCommandAsync(executablePath, $"{baseArguments} lockdown get --udid {Quote(udid)} --domain {Quote("com.apple.disk_usage")} --key TotalSystemCapacity", 12000, ct, ProviderName, workingDirectory);
        // NANDInfo gets the longest timeout of any command in this class, 20 seconds.
        var nandInfo = await _toolRunner.RunCommandAsync(executablePath, $"{baseArguments} lockdown get --udid {Quote(udid)} --domain {Quote("com.apple.disk_usage")} --key NANDInfo", 20000, ct, ProviderName, workingDirectory);
        var storageIoreg = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --name AppleDiagnosticDataAccessReadOnly", 10000, ct, ProviderName, workingDirectory);
        var ioregTree = await _toolRunner.RunCommandAsync(executablePath, baseArguments + " diagnostics ioregistry --udid " + Quote(udid) + " --plane IODeviceTree", 12000, ct, ProviderName, workingDirectory);

        result.RawCommands.Add(totalDisk.ToRawCommand());
        result.RawCommands.Add(available.ToRawCommand());
        result.RawCommands.Add(totalData.ToRawCommand());
        result.RawCommands.Add(totalSystem.ToRawCommand());
        result.RawCommands.Add(nandInfo.ToRawCommand());
        result.RawCommands.Add(storageIoreg.ToRawCommand());
        result.RawCommands.Add(ioregTree.ToRawCommand());

        // A single-key get is treated as that key's value. The trimmed, unquoted text is stored
        // under the requested name and skipped when blank.
        AddScalarField(result, "TotalDiskCapacity", totalDisk.Output);
        AddScalarField(result, "AmountDataAvailable", available.Output);
        AddScalarField(result, "TotalDataCapacity", totalData.Output);
        AddScalarField(result, "TotalSystemCapacity", totalSystem.Output);
        AddScalarField(result, "NANDInfo", nandInfo.Output);

        // Scalars are shown as "Key: value" lines, for example "TotalDiskCapacity: 128000000000".
        // The registry dumps are shown as titled blocks.
        result.StorageRaw = string.Join(
            Environment.NewLine + Environment.NewLine,
            new[]
            {
                BuildKeyValueSection("TotalDiskCapacity", totalDisk.Output),
                BuildKeyValueSection("AmountDataAvailable", available.Output),
                BuildKeyValueSection("TotalDataCapacity", totalData.Output),
                BuildKeyValueSection("TotalSystemCapacity", totalSystem.Output),
                BuildKeyValueSection("NANDInfo", nandInfo.Output),
                BuildNamedSection("IORegistry.AppleDiagnosticDataAccessReadOnly", storageIoreg.Output),
                BuildNamedSection("IORegistry.IODeviceTree", ioregTree.Output)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // Only the registry dumps are merged as structured output. This runs after the scalar
        // fields, so a merged key with the same name overwrites the scalar value.
        foreach (var kv in _toolRunner.MergeStructuredOutputs(storageIoreg.Output, ioregTree.Output))
            result.ParsedFields[kv.Key] = kv.Value;

        result.Success = !string.IsNullOrWhiteSpace(result.StorageRaw);
        result.DeviceFound = result.Success || !DetectNoDevice($"{totalDisk.Error} {available.Error} {totalData.Error} {totalSystem.Error} {nandInfo.Error} {storageIoreg.Error} {ioregTree.Error}");
        result.FailureStage = result.Success ? "Ready" : "PyMobileDevice3NoDevice";
        result.ErrorMessage = result.Success
            ? string.Empty
            : FirstNonEmpty(totalDisk.Error, available.Error, totalData.Error, totalSystem.Error, nandInfo.Error, storageIoreg.Error, ioregTree.Error, "Fallback disk bilgisi okunamadi.");
        return result;
    }

    /// <summary>
    /// Searches the tools root recursively. It prefers the first file matching
    /// "pymobiledevice3*.exe", then falls back to the first python.exe run with "-m
    /// pymobiledevice3". With the direct exe, baseArguments stays empty, so commands begin with a
    /// leading space such as " lockdown info". Returns false with all three outputs empty when
    /// neither is found or the root does not exist.
    /// </summary>
    private bool TryResolveCommand(out string executablePath, out string baseArguments, out string workingDirectory)
    {
        executablePath = string.Empty;
        baseArguments = string.Empty;
        workingDirectory = string.Empty;

        var toolsRoot = _toolRunner.GetToolsRoot();
        var directExe = Directory.Exists(toolsRoot)
            ? Directory.GetFiles(toolsRoot, "pymobiledevice3*.exe", SearchOption.AllDirectories).FirstOrDefault()
            : null;
        if (!string.IsNullOrWhiteSpace(directExe))
        {
            executablePath = directExe;
            // Runs the tool from its own folder and falls back to the tools root when no parent
            // directory can be taken from the path.
            workingDirectory = Path.GetDirectoryName(directExe) ?? toolsRoot;
            return true;
        }

        var pythonExe = Directory.Exists(toolsRoot)
            ? Directory.GetFiles(toolsRoot, "python.exe", SearchOption.AllDirectories).FirstOrDefault()
            : null;
        if (!string.IsNullOrWhiteSpace(pythonExe))
        {
            executablePath = pythonExe;
            baseArguments = "-m pymobiledevice3";
            workingDirectory = Path.GetDirectoryName(pythonExe) ?? toolsRoot;
            return true;
        }

        return false;
    }

    /// <summary>
    /// UDID defaults to empty for the basic-info read, which fills it in later from the parsed
    /// fields.
    /// </summary>
    private AppleProviderReadResult CreateResult(string udid = "")
        => new()
        {
            ProviderName = ProviderName,
            Udid = udid
        };

    /// <summary>
    /// Counts the BasicInfoKeys that appear either as a parsed key or as a case-insensitive
    /// substring of the raw output. For example, output that mentions ProductType, ProductVersion
    /// and SerialNumber scores 3 and passes.
    /// </summary>
    private static bool LooksLikeRealDeviceInfo(string output, Dictionary<string, string> parsedFields)
    {
        if (string.IsNullOrWhiteSpace(output) && parsedFields.Count == 0)
            return false;

        var matches = 0;
        foreach (var key in BasicInfoKeys)
            if (parsedFields.ContainsKey(key) || output.Contains(key, StringComparison.OrdinalIgnoreCase))
                matches++;
        return matches >= 3;
    }

    /// <summary>
    /// Blank values are skipped. For instance ("--keys", ["A", "", "B"]) gives --keys "A" --keys
    /// "B".
    /// </summary>
    private static string BuildRepeatedOptionArgs(string optionName, IEnumerable<string> values)
        => string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => $"{optionName} {Quote(value)}"));

    /// <summary>
    /// An empty JSON array "[]" or blank output means no device. Any other text mentioning serial,
    /// udid or UniqueDeviceID counts as a device.
    /// </summary>
    private static bool UsbMuxShowsDevice(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return false;

        var trimmed = output.Trim();
        if (string.Equals(trimmed, "[]", StringComparison.Ordinal))
            return false;

        return trimmed.Contains("serial", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("udid", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("UniqueDeviceID", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when any of these phrases appears, ignoring case. Blank text is never read as a
    /// no-device signal.
    /// </summary>
    private static bool DetectNoDevice(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return text.Contains("Device is not connected", StringComparison.OrdinalIgnoreCase)
            || text.Contains("No device found", StringComparison.OrdinalIgnoreCase)
            || text.Contains("No devices found", StringComparison.OrdinalIgnoreCase)
            || text.Contains("not connected", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing key gives an empty string, so FirstNonEmpty can skip it.
    /// </summary>
    private static string GetValue(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) ? value : string.Empty;

    /// <summary>
    /// Skips null, empty and whitespace-only values and returns the first real one trimmed. Returns
    /// empty when none is found.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return string.Empty;
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes any inner quote with a backslash, so ab"c
    /// becomes "ab\"c".
    /// </summary>
    private static string Quote(string value)
        => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Trims whitespace first, then surrounding double quotes. A null, blank or quote-only output
    /// leaves ParsedFields unchanged.
    /// </summary>
    private static void AddScalarField(AppleProviderReadResult result, string key, string value)
    {
        var trimmed = value?.Trim().Trim('"');
        if (!string.IsNullOrWhiteSpace(trimmed))
            result.ParsedFields[key] = trimmed;
    }

    /// <summary>
    /// Cleans the value the same way as AddScalarField and returns empty for blank values, so the
    /// Where filter can drop them.
    /// </summary>
    private static string BuildKeyValueSection(string key, string value)
    {
        var trimmed = value?.Trim().Trim('"');
        return string.IsNullOrWhiteSpace(trimmed) ? string.Empty : $"{key}: {trimmed}";
    }

    /// <summary>
    /// Produces "[Title]", a newline, then the trimmed value. Returns empty for blank input.
    /// </summary>
    private static string BuildNamedSection(string title, string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : $"[{title}]{Environment.NewLine}{value.Trim()}";
}
