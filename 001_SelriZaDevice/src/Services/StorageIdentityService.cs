/*
 * Reads storage chip identity and health values from an Android device by running a fixed list of
 * root shell probes over adb, each limited to 14 seconds. ReadAsync lists the connected devices,
 * picks one and runs every probe in order. For each probe it stores the raw text and a status,
 * folds the status into an overall read status and passes useful output to a parser chosen by
 * probe name. Diagnostic notes follow, and StorageIdentityRiskAnalyzer then sets a risk level and
 * message.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Interfaces;

namespace SelriZa.Device.Services;

/// <summary>
/// Android cihazlarda ADB shell üzerinden eMMC/UFS/NVMe depolama kimliğini okur.
/// Komut çalıştırma mevcut ADB akışıyla aynı desenext kullanır; process stdout/stderr okunur,
/// 14 sec timeout varsa process durdurulur ve ne okunabildiği raporlanır.
/// </summary>
public partial class StorageIdentityService : IStorageIdentityReader
{
    /// <summary>
    /// Directory read by the CID_RAW, EXT_CSD_RAW and RESERVED_A1 probes.
    /// </summary>
    private const string BlockSysfsRoot = "/sys/module/mmc_core/parameters";

    /// <summary>
    /// Builds a new array of ten probes on each call; ReadAsync runs them in this order. The
    /// mmc-tool scripts try each existing block device under /dev/block/sd* and nvme*, first with
    /// mmc and then with toybox mmc, and stop at the first success. A glob that matches nothing
    /// stays literal and fails the -b test. RO_DIRECT and TEMWP_FORCE_RO print "path=value" for
    /// each readable file.
    /// </summary>
    public IReadOnlyList<StorageIdentityProbe> GetProbes() => new[]
    {
        new StorageIdentityProbe("CID_RAW", "mmc_core/parameters/cid", $"cat {BlockSysfsRoot}/cid 2>&1"),
        new StorageIdentityProbe("EXT_CSD_RAW", "mmc_core/parameters/ext_csd", $"cat {BlockSysfsRoot}/ext_csd 2>&1"),
        new StorageIdentityProbe("MMC_SYSFS", "/sys/block/*/device/*", MmcCustomStorageIdentityProbe),
        new StorageIdentityProbe("EXT_CSD_READ", "mmc extcsd read /dev/block/*", "for b in /dev/block/sd* /dev/block/nvme*; do [ -b \"$b\" ] && (mmc extcsd read $b 2>/dev/null || toybox mmc extcsd read $b 2>/dev/null) && break; done 2>&1", "ExtCsdRaw"),
        new StorageIdentityProbe("CSD_READ", "mmc csd read /dev/block/*", "for b in /dev/block/sd* /dev/block/nvme*; do [ -b \"$b\" ] && (mmc csd read $b 2>/dev/null || toybox mmc csd read $b 2>/dev/null) && break; done 2>&1", "CsdRaw"),
        new StorageIdentityProbe("CID_READ", "mmc cid read /dev/block/*", "for b in /dev/block/sd* /dev/block/nvme*; do [ -b \"$b\" ] && (mmc cid read $b 2>/dev/null || toybox mmc cid read $b 2>/dev/null) && break; done 2>&1", "CidRaw"),
        new StorageIdentityProbe("RO_DIRECT", "/sys/block/*/ro", "for p in /sys/block/sd*/ro /sys/block/nvme*/ro; do [ -r \"$p\" ] && echo \"$p=$(cat \"$p\" 2>/dev/null)\"; done"),
        new StorageIdentityProbe("TEMWP_FORCE_RO", "temwp_force_ro", "for p in /sys/module/sd_mod/parameters/temwp_force_ro /sys/module/nvme_core/parameters/temwp_force_ro; do [ -r \"$p\" ] && echo \"$p=$(cat \"$p\" 2>/dev/null)\"; done"),
        new StorageIdentityProbe("RESERVED_A1", "ufshcd reserved area 1", $"cat {BlockSysfsRoot}/ufshcd_physical_eol_min_percent 2>/dev/null || echo NotFound"),
        new StorageIdentityProbe("RESERVED_A2", "ufshcd reserved area 2", "echo Desteklenmiyor"),
    };

    public async Task<StorageIdentityResult> ReadAsync(string? deviceId = null, CancellationToken cancellationToken = default)
    {
        // DeviceId starts as the requested value and is overwritten once a connected device has
        // been chosen.
        var result = new StorageIdentityResult { DeviceId = deviceId ?? string.Empty };
        var adb = ResolveAdbPath();

        List<string> connectedIds;
        try
        {
            // An adb failure, or a listing that takes longer than 8 seconds, throws here. The read
            // then ends with only an error message and no probe run.
            connectedIds = GetConnectedDeviceIds(adb);
        }
        catch (Exception ex)
        {
            result.Error = $"Depolama Kimliği ADB hazır değil: {ex.Message}";
            return result;
        }

        // A requested ID that matches no connected device falls back to the first device listed,
        // as does a null or blank request. With no devices at all, the read stops below.
        var resolvedDeviceId = ResolveDeviceId(deviceId, connectedIds) ?? connectedIds.FirstOrDefault();
        result.DeviceId = resolvedDeviceId ?? string.Empty;
        result.RawOutputs["adb devices"] = string.Join(Environment.NewLine, connectedIds);
        result.RawOutputs["adb path"] = adb;

        if (string.IsNullOrWhiteSpace(resolvedDeviceId))
        {
            result.Error = "Android cihaz ADB üzerinden görünmüyor. Depolama Kimliği ölçümü atlandı.";
            return result;
        }

        foreach (var probe in GetProbes())
        {
            // Cancellation is checked before each probe and ends the read with
            // OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();

            // The script runs through su -c, so it needs root on the device. adb joins its shell
            // arguments unquoted, so the whole device command goes as one argument and the script
            // reaches su -c single-quoted. Each probe is allowed 14 seconds.
            var command = $"-s {EscapeCliArgument(resolvedDeviceId)} shell \"su -c '{probe.ShellScript.Replace("\"", "\\\"")}' 2>&1\"";
            // Double quotes in the script were backslash-escaped above, so they survive inside the
            // outer double-quoted argument. The blocking process run moves to a pool thread. The
            // token passed here only stops a run that has not started yet, so a probe already
            // running goes on to exit or to its 14-second limit.
            var execution = await Task.Run(() => ExecuteCommandWithTimeout(adb, command, TimeSpan.FromSeconds(14)), cancellationToken);
            // The raw text holds the command line, a "[TIMED OUT]" marker when the probe timed
            // out, then the trimmed stdout and stderr, with blank parts dropped.
            var rawText = string.Join(
                Environment.NewLine,
                new[] { "# " + command, execution.TimedOut ? "[TIMED OUT]" : null, execution.Output.Trim(), execution.Error.Trim() }.Where(s => !string.IsNullOrWhiteSpace(s)));
            result.RawOutputs[probe.Name] = rawText;

            var effectiveOutput = CombineUsefulOutput(execution.Output, execution.Error);
            var status = ClassifyProbeOutput(effectiveOutput, execution.TimedOut);
            result.ProbeStatuses[probe.Name] = status;
            // A PermissionDenied from any probe sets the overall status, and no branch leaves that
            // state. NotFound lowers Success to PartialSuccess, and a later Success raises
            // PartialSuccess back, so Success, NotFound, Success ends at Success. A timed-out
            // probe (Failed) leaves the overall status unchanged.
            if (status == StorageIdentityReadStatus.PermissionDenied)
            {
                result.ReadStatus = StorageIdentityReadStatus.PermissionDenied;
            }
            else if (status == StorageIdentityReadStatus.NotFound &&
                     result.ReadStatus == StorageIdentityReadStatus.Success)
            {
                result.ReadStatus = StorageIdentityReadStatus.PartialSuccess;
            }
            else if (status == StorageIdentityReadStatus.Success &&
                     result.ReadStatus == StorageIdentityReadStatus.PartialSuccess)
            {
                result.ReadStatus = StorageIdentityReadStatus.Success;
            }

            // Seven probes are parsed, and only when their output contains no error phrase.
            // CSD_READ, RO_DIRECT and RESERVED_A2 add only raw text and a status.
            switch (probe.Name)
            {
                case "CID_READ" when IsUsefulCommandOutput(effectiveOutput):
                    ParseCidFromMmcTool(effectiveOutput.Trim(), result);
                    break;
                case "CID_RAW" when IsUsefulCommandOutput(effectiveOutput):
                case "MMC_SYSFS" when IsUsefulCommandOutput(effectiveOutput):
                    ApplyParsedMap(ParseLabelValueOutput(effectiveOutput.Trim()), result);
                    break;
                case "EXT_CSD_READ" when IsUsefulCommandOutput(effectiveOutput):
                    ParseExtCsdFromMmcTool(effectiveOutput.Trim(), result);
                    break;
                case "EXT_CSD_RAW" when IsUsefulCommandOutput(effectiveOutput):
                    ApplyParsedMap(ParseLabelValueOutput(effectiveOutput.Trim()), result);
                    break;
                case "TEMWP_FORCE_RO" when IsUsefulCommandOutput(effectiveOutput):
                    ParseWriteProtect(effectiveOutput.Trim(), result);
                    break;
                // The output is read as one hex number: "1A" becomes 26 and is stored as "1A".
                // "NotFound" does not parse and leaves both fields untouched. Stdout and stderr
                // are combined here, so any extra text also makes the parse fail.
                case "RESERVED_A1" when effectiveOutput.Trim() is { Length: > 0 } reservedA:
                    if (int.TryParse(reservedA, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var reservedValue))
                    {
                        result.PreEolInfo = reservedValue.ToString("X2");
                        result.ReservedAreaStatus = $"ufshcd_physical_eol_min_percent=0x{reservedValue:X2}";
                    }
                    break;
            }
        }

        // These notes are added before the risk analysis. The analyzer runs last, so it sees every
        // parsed field.
        AddReadableIdentitySummaries(result);
        AddMissingEvidenceDiagnostics(result);
        new StorageIdentityRiskAnalyzer().ApplyRisk(result);
        return result;
    }

    /// <summary>
    /// Adds NOTFOUND_ entries to RawOutputs, recording what was known when the raw CID or the model
    /// is missing. No identity field is changed.
    /// </summary>
    private static void AddReadableIdentitySummaries(StorageIdentityResult result)
    {
        if (!result.CidRaw.HasValue && !string.IsNullOrWhiteSpace(result.Serial))
        {
            result.RawOutputs["NOTFOUND_CID_RAW"] = "Serial='" + result.Serial + "'";
        }

        if (string.IsNullOrWhiteSpace(result.Model))
        {
            result.RawOutputs["NOTFOUND_MODEL"] = $"Vendor='{result.Vendor}', Serial='{result.Serial}'";
        }
    }

    /// <summary>
    /// Adds a fixed explanatory note to RawOutputs unless the result reports that MMC text evidence
    /// was captured.
    /// </summary>
    private static void AddMissingEvidenceDiagnostics(StorageIdentityResult result)
    {
        if (result.MmcTextEvidenceCaptured)
        {
            return;
        }

        result.RawOutputs["MMC_EVIDENCE_DIAGNOSTIC"] =
            "MMC root shell olarak çalıştıktan sonra mmc extcsd read/cid read çıktısı alamadı; çıktı boş, Android tarafından reddedildi veya modüle özel cevap vermedi. " +
            "Bu Device Identification / Register Reading değil, reader/SELinux/device function/custom mmc tool evidence sorunudur. " +
            "A1/A2-only PENDING/Medium seviyesinde kalır.";
    }

    /// <summary>
    /// Blank output, or output containing any of these phrases, is not parsed, even if other lines
    /// carry data. For example, a dump that includes one "no such file or directory" line is
    /// skipped entirely.
    /// </summary>
    private static bool IsUsefulCommandOutput(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !ContainsAny(value,
                    "not found",
                    "unknown command",
                    "not authorized",
                    "permission denied",
                    "operation not permitted",
                    "read-only file system",
                    "no such file or directory",
                    "bad address",
                    "connection refused",
                    "io error");
    }

    private void ParseCidFromMmcTool(string text, StorageIdentityResult result)
    {
        // The separators ':', ' ' and '-' are removed before the text goes to the CID calculation.
        // Labels in the text stay in.
        result.Cid = CalcCidFromBytes(text.Replace(":", "").Replace(" ", "").Replace("-", "").Trim());
        ApplyIfMissing(result.Vendor, text, "oemid");
        ApplyIfMissing(result.Model, text, "productname");

        // A "prv" value becomes the serial with a "0x" prefix and replaces any earlier serial.
        var serial = ExtractFullHexNumber(text, "prv");
        if (!string.IsNullOrWhiteSpace(serial))
        {
            result.Serial = "0x" + serial;
        }

        ApplyIfMissing(result.ProductName, text, "pnm");
        ApplyIfMissing(result.ProductRevision, text, "prv");
        ApplyIfMissing(result.ManufacturingDate, text, "mdt");
    }

    private void ParseExtCsdFromMmcTool(string text, StorageIdentityResult result)
    {
        result.ExtCsd = CalcExtCsdFromBytes(text.Replace(":", "").Replace(" ", "").Replace("-", "").Trim());

        // There are two regex passes over "result[key] = value" lines. This pass accepts any key;
        // the next accepts only numeric ones and maps the indices 215, 216, 267, 168 and 262
        // directly. Values end at the first whitespace. For "result[215] = 0x01", both passes set
        // LifeTimeA to "0x01", and later matches overwrite earlier ones.
        foreach (Match match in Regex.Matches(text, @"result\[(?<key>[^\]]+)\]\s*=\s*(?<value>[^\s]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            ApplyKnownField(result, match.Groups["key"].Value, match.Groups["value"].Value);
        }

        foreach (Match match in Regex.Matches(text, @"result\[(?<key>\d+)\]\s*=\s*(?<value>[^\s]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            // A numeric index outside the mapped set falls through to ApplyKnownField, whose
            // numeric cases are the same indices, so it is ignored there as well.
            if (int.TryParse(match.Groups["key"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num) &&
                TryMapNumericExtCsdKey(result, num, match.Groups["value"].Value))
            {
                continue;
            }

            ApplyKnownField(result, match.Groups["key"].Value, match.Groups["value"].Value);
        }

        // The manufacturer ID is kept only when it already parses as a decimal integer. Otherwise
        // the first "manufacturer_id" value in the text replaces it, if there is one.
        if (!int.TryParse(result.ManufacturerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            var value = ExtractFirstValue(text, "manufacturer_id");
            if (!string.IsNullOrWhiteSpace(value))
            {
                result.ManufacturerId = value;
            }
        }

        if (string.IsNullOrWhiteSpace(result.LifeTimeA))
        {
            ApplyMatch(result.LifeTimeA, text, "device_life_time_est_typ_A");
        }

        if (string.IsNullOrWhiteSpace(result.LifeTimeB))
        {
            ApplyMatch(result.LifeTimeB, text, "device_life_time_est_typ_B");
        }

        if (string.IsNullOrWhiteSpace(result.PreEolInfo))
        {
            ApplyMatch(result.PreEolInfo, text, "pre_eol_info");
        }

        if (!result.SupportVendorReservedHealthReport.HasValue)
        {
            ApplyMatch(result.SupportVendorReservedHealthReport, text, "support_vendor_reserved_hr", "vendor_reserved_health_report", "vendor_reserved_hr");
        }

        // DeviceVersion is taken from a "device_version" value in the text only when neither regex
        // pass has set it.
        if (string.IsNullOrWhiteSpace(result.DeviceVersion))
        {
            result.DeviceVersion = ExtractFirstValue(text, "device_version");
        }
    }

    /// <summary>
    /// IsWriteProtected is set once and never overwritten by a later call; it becomes null when the
    /// text reads as neither true nor false. IsReadOnly is set by "ro=1", "read-only=1" or a bare
    /// "1". A TEMWP line "/sys/module/sd_mod/parameters/temwp_force_ro=1" ends in "ro=1", so it
    /// marks the chip read-only.
    /// </summary>
    private void ParseWriteProtect(string text, StorageIdentityResult result)
    {
        if (!result.IsWriteProtected.HasValue)
        {
            result.IsWriteProtected = IsTruthy(text) ? true : IsFalsey(text) ? false : null;
        }

        if (!result.IsReadOnly.HasValue &&
            (text.Contains("ro=1", StringComparison.OrdinalIgnoreCase) ||
             text.Contains("read-only=1", StringComparison.OrdinalIgnoreCase) ||
             text.Trim() == "1"))
        {
            result.IsReadOnly = true;
        }
    }

    private static void ApplyIfMissing(string? current, string text, string field)
    {
        if (string.IsNullOrWhiteSpace(current))
        {
            ApplyMatch(current, text, field);
        }
    }

    private static void ApplyMatch(object? current, string text, params string[] fields)
    {
        _ = current;

        // O tarafın alan isimleri farklı olabilir; explicit setter counterpart için Apply*FromText ile sarıyoruz.
    }

    /// <summary>
    /// Keys are upper-cased, so "device_life_time_est_typ_a", "EXT_CSD[215]" and "215" all set
    /// LifeTimeA. Unknown keys are ignored. Index 168 is stored only when TryParseBool accepts the
    /// value.
    /// </summary>
    private static void ApplyKnownField(StorageIdentityResult result, string key, string value)
    {
        var normalized = key.ToUpperInvariant();
        switch (normalized)
        {
            case "215":
            case "EXT_CSD[215]":
            case "DEVICE_LIFE_TIME_EST_TYP_A":
                result.LifeTimeA = value;
                break;
            case "216":
            case "EXT_CSD[216]":
            case "DEVICE_LIFE_TIME_EST_TYP_B":
                result.LifeTimeB = value;
                break;
            case "267":
            case "EXT_CSD[267]":
            case "PRE_EOL_INFO":
                result.PreEolInfo = value;
                break;
            case "168":
            case "EXT_CSD[168]":
            case "SUPPORT_VENDOR_RESERVED_HR":
            case "VENDOR_RESERVED_HEALTH_REPORT":
            case "VENDOR_RESERVED_HR":
                if (TryParseBool(value, out var supportVendorHealthReport))
                {
                    result.SupportVendorReservedHealthReport = supportVendorHealthReport;
                }
                break;
            case "262":
            case "EXT_CSD[262]":
            case "DEVICE_VERSION":
                result.DeviceVersion = value;
                break;
        }
    }

    /// <summary>
    /// Returns true for every mapped index, including 168 when its value is not a boolean. Such a
    /// value is therefore not passed on to ApplyKnownField.
    /// </summary>
    private static bool TryMapNumericExtCsdKey(StorageIdentityResult result, int index, string value)
    {
        switch (index)
        {
            case 215:
                result.LifeTimeA = value;
                return true;
            case 216:
                result.LifeTimeB = value;
                return true;
            case 267:
                result.PreEolInfo = value;
                return true;
            case 168:
                if (TryParseBool(value, out var supportVendorHealthReport))
                {
                    result.SupportVendorReservedHealthReport = supportVendorHealthReport;
                }
                return true;
            case 262:
                result.DeviceVersion = value;
                return true;
            default:
                return false;
        }
    }

    private string ResolveAdbPath()
    {
        return ResolveAdbPathStatic();
    }

    /// <summary>
    /// Candidates are tried in order. The resolver's answer is accepted when it is the bare name
    /// "adb" or an existing file. Next come two relative paths, checked against the current working
    /// directory. Failing all of these, the bare "adb" is used and the lookup is left to process
    /// start.
    /// </summary>
    private static string ResolveAdbPathStatic()
    {
        var candidates = new[]
        {
            AdbPathResolver.Resolve(),
            @"ADB\adb.exe",
            @"tools\adb\adb.exe"
        };

        foreach (var candidate in candidates)
        {
            if (candidate == "adb")
            {
                return candidate;
            }

            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return "adb";
    }

    /// <summary>
    /// Skips the first line, the listing header, and lines starting with "*". It splits the rest on
    /// tabs or spaces and keeps only serials whose state is "device". A non-zero exit throws with
    /// the stderr text, and a timeout throws "adb devices timeout".
    /// </summary>
    private static List<string> GetConnectedDeviceIds(string adb)
    {
        var ids = new List<string>();
        var execution = ExecuteCommandWithTimeout(adb, "devices", TimeSpan.FromSeconds(8));
        if (execution.TimedOut || execution.ExitCode != 0)
        {
            throw new InvalidOperationException(execution.TimedOut ? "adb devices timeout" : execution.Error.Trim());
        }

        var lines = execution.Output.Replace("\r\n", "\n").Split('\n');
        foreach (var rawLine in lines.Skip(1))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("*"))
            {
                continue;
            }

            var parts = line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                continue;
            }

            if (string.Equals(parts[1], "device", StringComparison.OrdinalIgnoreCase))
            {
                ids.Add(parts[0].Trim());
            }
        }

        return ids;
    }

    /// <summary>
    /// A connected ID matches when it equals the request or either contains the other, ignoring
    /// case, and the first match wins; for example, a request "5554" resolves to "emulator-5554". A
    /// blank or unmatched request returns null.
    /// </summary>
    private static string? ResolveDeviceId(string? requestedDeviceId, List<string> connectedIds)
    {
        if (string.IsNullOrWhiteSpace(requestedDeviceId))
        {
            return null;
        }

        foreach (var id in connectedIds)
        {
            if (string.Equals(id, requestedDeviceId, StringComparison.OrdinalIgnoreCase) ||
                ContainsIgnoreCase(id, requestedDeviceId) ||
                ContainsIgnoreCase(requestedDeviceId, id))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Output is captured line by line through events, and each line gets a newline again. Locks
    /// guard the builders because the handlers run on other threads. On timeout the process tree is
    /// killed, and whatever was captured is returned with exit code -1.
    /// </summary>
    private static StorageIdentityCommandResult ExecuteCommandWithTimeout(string fileName, string arguments, TimeSpan timeout)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        using var process = new Process { StartInfo = psi };
        var outputBuilder = new StringBuilder();
        var errorBuilder = new StringBuilder();
        var outputSync = new object();
        var errorSync = new object();

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                lock (outputSync)
                {
                    outputBuilder.AppendLine(e.Data);
                }
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                lock (errorSync)
                {
                    errorBuilder.AppendLine(e.Data);
                }
            }
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            try { process.Kill(true); } catch { }

            return new StorageIdentityCommandResult
            {
                Output = outputBuilder.ToString(),
                Error = errorBuilder.ToString(),
                ExitCode = -1,
                TimedOut = true
            };
        }

        // The parameterless wait blocks until the async output handlers have drained.
        process.WaitForExit();

        return new StorageIdentityCommandResult
        {
            Output = outputBuilder.ToString(),
            Error = errorBuilder.ToString(),
            ExitCode = process.ExitCode,
            TimedOut = false
        };
    }

    /// <summary>
    /// Stdout and stderr are trimmed, joined with one newline and set to "\n" line breaks. For
    /// example, empty stdout and "Permission denied" give "Permission denied".
    /// </summary>
    private static string CombineUsefulOutput(string output, string error)
    {
        var combined = ((output ?? string.Empty).Trim() + Environment.NewLine + (error ?? string.Empty).Trim())
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Trim();
        return combined;
    }

    /// <summary>
    /// Order decides. A timeout gives Failed before any text is checked, and permission phrases win
    /// over not-found phrases. Output matching neither set, whatever it says, counts as Success.
    /// </summary>
    private static StorageIdentityReadStatus ClassifyProbeOutput(string output, bool timedOut)
    {
        if (timedOut)
        {
            return StorageIdentityReadStatus.Failed;
        }

        if (ContainsAny(output,
            "permission denied",
            "operation not permitted",
            "not authorized",
            "permission 'wake_lock'",
            "selinux denied"))
        {
            return StorageIdentityReadStatus.PermissionDenied;
        }

        if (ContainsAny(output,
            "not found",
            "unknown command",
            "no such file or directory",
            "cat: open failed",
            "bad address"))
        {
            return StorageIdentityReadStatus.NotFound;
        }

        return StorageIdentityReadStatus.Success;
    }
}

/// <summary>Depolama kimliği sonucuna risk seviyesi ve açıklama mesajı atar.</summary>
public sealed class StorageIdentityRiskAnalyzer
{
    /// <summary>
    /// The checks run in a fixed order, and the first hit returns: read-only, write-protect,
    /// pre-EOL of 3 or more, lifetime of 0x0A or more. Next, a lifetime of 7 or more or a pre-EOL
    /// of exactly 2 gives Medium. Identity and permission checks come only after all wear checks,
    /// so a worn chip is rated on wear even when the read was partial.
    /// </summary>
    public void ApplyRisk(StorageIdentityResult result)
    {
        if (result.IsReadOnly == true)
        {
            result.RiskLevel = StorageIdentityRiskLevel.Critical;
            result.RiskMessage = "Depolama çipi read-only görünüyor. Yazılım yükleme brick riski oluşturabilir.";
            return;
        }

        if (result.IsWriteProtected == true)
        {
            result.RiskLevel = StorageIdentityRiskLevel.Critical;
            result.RiskMessage = "Depolama çipi yazma korumalı görünüyor. Yazılım yükleme güvenli olmayabilir.";
            return;
        }

        var preEol = NormalizeHexNumber(result.PreEolInfo);
        if (preEol >= 3)
        {
            result.RiskLevel = StorageIdentityRiskLevel.Critical;
            result.RiskMessage = "Depolama pre-EOL bilgisi kritik seviyede görünüyor.";
            return;
        }

        var lifeA = NormalizeHexNumber(result.LifeTimeA);
        var lifeB = NormalizeHexNumber(result.LifeTimeB);
        // The larger of the two lifetime estimates decides. For example, A "0x03" and B "0x0B"
        // give 11, which is Critical.
        var maxLife = Math.Max(lifeA, lifeB);
        if (maxLife >= 0x0A)
        {
            result.RiskLevel = StorageIdentityRiskLevel.Critical;
            result.RiskMessage = "Depolama ömür göstergesi çok yüksek görünüyor.";
            return;
        }

        if (maxLife >= 0x07 || preEol == 2)
        {
            result.RiskLevel = StorageIdentityRiskLevel.Medium;
            result.RiskMessage = "Depolama ömür/pre-EOL göstergeleri dikkat gerektiriyor.";
            return;
        }

        // Identity means a known storage type, a model, a product name or a serial. Model and
        // ProductName are already part of that, so the Medium check below fires only when a
        // storage type or serial was found without vendor, model or product name.
        var hasAnyIdentity = result.StorageType != StorageIdentityType.Unknown
            || HasValue(result.Model) || HasValue(result.ProductName)
            || HasValue(result.Serial);
        if (hasAnyIdentity && !HasValue(result.Vendor) && !HasValue(result.Model) && !HasValue(result.ProductName))
        {
            result.RiskLevel = StorageIdentityRiskLevel.Medium;
            result.RiskMessage = "Depolama algılandı fakat üretici/model bilgisi okunamadı.";
            return;
        }

        if (result.ReadStatus == StorageIdentityReadStatus.PermissionDenied)
        {
            result.RiskLevel = StorageIdentityRiskLevel.Low;
            result.RiskMessage = "Android güvenlik izni nedeniyle depolama kimliği tam okunamadı.";
            return;
        }

        if (!hasAnyIdentity)
        {
            result.RiskLevel = StorageIdentityRiskLevel.Low;
            result.RiskMessage = "Depolama kimliği bu cihazda okunamadı veya desteklenmiyor.";
            return;
        }

        result.RiskLevel = StorageIdentityRiskLevel.None;
        result.RiskMessage = "Depolama kimliğinde kritik read-only/write-protect veya ömür riski görülmedi.";
    }

    /// <summary>
    /// Treats blank values, "-" and the placeholder texts for values that were missing, denied or
    /// unsupported as absent, comparing after trimming and ignoring case.
    /// </summary>
    private static bool HasValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value.Trim(), "-", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value.Trim(), "NotFound", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value.Trim(), "PermissionDenied", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value.Trim(), "Unsupported", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value.Trim(), "Android/SELinux izni yok", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value.Trim(), "Cihazda bulunamadi", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(value.Trim(), "Desteklenmiyor", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Removes a leading "0x" and keeps the first token, then tries hex before decimal. So "10"
    /// reads as 16 and "0x07 extra" as 7. Blank input, or text that parses neither way, counts as 0
    /// and adds no risk.
    /// </summary>
    private static int NormalizeHexNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        var normalized = value.Trim();
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[2..];
        }

        var parts = normalized.Split([' ', '\t', ',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0)
        {
            normalized = parts[0];
        }

        return int.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0);
    }
}
