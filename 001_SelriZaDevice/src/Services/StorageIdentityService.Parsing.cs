using System.Globalization;
using System.Text.RegularExpressions;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;

namespace SelriZa.Device.Services;

/// <summary>
/// Text helpers of StorageIdentityService: the sysfs probe script and the parsers for
/// key=value / "key: value" output and raw CID/EXT_CSD hex.
/// </summary>
public partial class StorageIdentityService
{
    /// <summary>
    /// Prints every readable mmc/ufs identity file under /sys/block/*/device as name=value.
    /// </summary>
    private const string MmcCustomStorageIdentityProbe =
        "for d in /sys/block/mmcblk*/device /sys/block/sd*/device; do for f in type cid csd manfid oemid name serial prv rev date fwrev life_time pre_eol_info; do [ -r $d/$f ] && echo $f=$(cat $d/$f 2>/dev/null); done; done 2>&1";

    private static readonly string[] TruthyValues = { "1", "y", "yes", "true", "on", "enabled", "0x01" };
    private static readonly string[] FalseyValues = { "0", "n", "no", "false", "off", "disabled", "0x00" };

    private static bool ContainsAny(string value, params string[] needles)
    {
        return needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ContainsIgnoreCase(string value, string? needle)
    {
        return !string.IsNullOrEmpty(needle) && value.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Quotes only values containing a space or tab; blank input gives "".
    /// </summary>
    private static string EscapeCliArgument(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "\"\"";

        if (value.Contains(' ') || value.Contains('\t'))
            return "\"" + value.Replace("\"", "\\\"") + "\"";

        return value.Replace("\"", "\\\"");
    }

    /// <summary>The first 32 hex digits in the text (the 16-byte CID), uppercased; empty if none.</summary>
    private static string CalcCidFromBytes(string hex)
    {
        return FirstHexRun(hex, 32);
    }

    /// <summary>The first 1024 hex digits in the text (the 512-byte EXT_CSD), uppercased; empty if none.</summary>
    private static string CalcExtCsdFromBytes(string hex)
    {
        return FirstHexRun(hex, 1024);
    }

    private static string FirstHexRun(string text, int digits)
    {
        var match = Regex.Match(text, "[0-9A-Fa-f]{" + digits + "}", RegexOptions.CultureInvariant);
        return match.Success ? match.Value.ToUpperInvariant() : string.Empty;
    }

    /// <summary>The first token after "key=" or "key:" (case-insensitive); empty if the key is absent.</summary>
    private static string ExtractFirstValue(string text, string key)
    {
        var match = Regex.Match(text, @"\b" + Regex.Escape(key) + @"\b\s*[:=]\s*(?<value>[^\s,;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Groups["value"].Value.Trim() : string.Empty;
    }

    /// <summary>The hex digits after "key=" or "key:", without a 0x prefix, uppercased.</summary>
    private static string ExtractFullHexNumber(string text, string key)
    {
        var match = Regex.Match(text, @"\b" + Regex.Escape(key) + @"\b\s*[:=]\s*(0x)?(?<value>[0-9A-Fa-f]+)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Groups["value"].Value.ToUpperInvariant() : string.Empty;
    }

    /// <summary>True when any line's value (after its last '=' or ':') is a yes word or 1.</summary>
    private static bool IsTruthy(string text) => LineValues(text).Any(v => TruthyValues.Contains(v, StringComparer.OrdinalIgnoreCase));

    private static bool IsFalsey(string text) => LineValues(text).Any(v => FalseyValues.Contains(v, StringComparer.OrdinalIgnoreCase));

    private static IEnumerable<string> LineValues(string text)
    {
        return text.Replace("\r\n", "\n").Split('\n')
            .Select(line => line[(line.LastIndexOfAny(['=', ':']) + 1)..].Trim())
            .Where(value => value.Length > 0);
    }

    private static bool TryParseBool(string value, out bool result)
    {
        var trimmed = value.Trim();
        result = TruthyValues.Contains(trimmed, StringComparer.OrdinalIgnoreCase);
        return result || FalseyValues.Contains(trimmed, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One entry per "key=value" or "key: value" line; a line without a label is kept under the
    /// empty key. A later line with the same key replaces the earlier one.
    /// </summary>
    private static Dictionary<string, string> ParseLabelValueOutput(string text)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;

            var separator = line.IndexOfAny(['=', ':']);
            if (separator < 0)
                map[string.Empty] = line;
            else
                map[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }

        return map;
    }

    /// <summary>
    /// Copies recognised keys into the result. An unlabeled value is taken as the raw CID or
    /// EXT_CSD by its hex length. Any field taken marks MMC text evidence as captured.
    /// </summary>
    private static void ApplyParsedMap(Dictionary<string, string> map, StorageIdentityResult result)
    {
        foreach (var (key, value) in map)
        {
            var applied = true;
            switch (key.ToLowerInvariant())
            {
                case "":
                case "cid":
                case "ext_csd":
                    applied = ApplyRawRegister(value, result);
                    break;
                case "type":
                    result.StorageType = value.ToUpperInvariant() switch
                    {
                        "MMC" or "EMMC" => StorageIdentityType.Emmc,
                        "UFS" or "SD" => StorageIdentityType.Ufs,
                        "NVME" => StorageIdentityType.Nvme,
                        _ => result.StorageType
                    };
                    break;
                case "manfid":
                case "manufacturer_id":
                    result.ManufacturerId = value;
                    break;
                case "oemid":
                case "vendor":
                    result.Vendor = value;
                    break;
                case "name":
                case "pnm":
                case "productname":
                    result.ProductName = value;
                    break;
                case "model":
                    result.Model = value;
                    break;
                case "serial":
                    result.Serial = value;
                    break;
                case "prv":
                case "rev":
                    result.ProductRevision = value;
                    break;
                case "date":
                case "mdt":
                    result.ManufacturingDate = value;
                    break;
                case "life_time":
                    var lifeTimes = value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                    result.LifeTimeA = lifeTimes.ElementAtOrDefault(0) ?? string.Empty;
                    result.LifeTimeB = lifeTimes.ElementAtOrDefault(1) ?? string.Empty;
                    break;
                case "ro":
                    if (TryParseBool(value, out var readOnly))
                        result.IsReadOnly = readOnly;
                    break;
                default:
                    ApplyKnownField(result, key, value);
                    applied = false;
                    break;
            }

            result.MmcTextEvidenceCaptured |= applied;
        }
    }

    /// <summary>A 1024-digit hex value is the EXT_CSD, else a 32-digit one is the CID.</summary>
    private static bool ApplyRawRegister(string value, StorageIdentityResult result)
    {
        var extCsd = CalcExtCsdFromBytes(value);
        if (extCsd.Length > 0)
        {
            result.ExtCsd = extCsd;
            return true;
        }

        var cid = CalcCidFromBytes(value);
        if (cid.Length == 0)
            return false;

        result.Cid = cid;
        result.CidRaw = UInt128.Parse(cid, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return true;
    }
}
