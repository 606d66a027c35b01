/*
 * Pulls candidate reset codes out of free-form panic log text, one line at a time. A line is used
 * only if it mentions reset or sensor context. From such a line, hex literals are read first and
 * then bare decimal numbers, and each one becomes a result holding both its decimal and hex form.
 * One set of decimal strings is shared by both passes over the whole text, so each code is
 * reported once, in the order first found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class ApplePanicResetCodeDecoder
{
    /// <summary>
    /// Matches standalone runs of 5 to 8 digits. The lookarounds stop it from matching digits
    /// inside hex literals or identifiers, because those digits sit next to an x or another letter
    /// or digit.
    /// </summary>
    private static readonly Regex DecimalCandidateRegex = new("(?<![A-Za-z0-9])\\d{5,8}(?![A-Za-z0-9])", RegexOptions.Compiled);
    private static readonly Regex HexCandidateRegex = new("(?<![A-Za-z0-9_])0[xX](?<code>[0-9a-fA-F]{1,8})(?![A-Za-z0-9_])", RegexOptions.Compiled);
    /// <summary>
    /// Narrower than ResetCodeContextRegex: hex literals count only on sensor or reset code/reason
    /// lines, not on lines that match only through reset count or SMC panic/BSC.
    /// </summary>
    private static readonly Regex HexCodeFieldRegex = new("sensor\\s+array|missing\\s+sensor|reset\\s*(?:code|reason)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ResetCodeContextRegex = new("reset\\s*(?:code|count|reason)|sensor\\s+array|missing\\s+sensor|smc\\s+(?:panic|bsc)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public List<ApplePanicResetCodeDecodeResult> Decode(string text)
    {
        var results = new List<ApplePanicResetCodeDecodeResult>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return results;
        }

        // Turns literal backslash escape sequences, such as those in JSON-escaped logs, into real
        // newlines, so the split below produces separate lines.
        var normalizedText = text
            .Replace("\\r\\n", "\n", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\\r", "\n", StringComparison.Ordinal);
        // Keyed by the decimal string, so hex 0x80000 records 524288 and a later bare 524288 on
        // any line is skipped.
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rawLine in normalizedText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!ResetCodeContextRegex.IsMatch(rawLine))
            {
                continue;
            }

            foreach (Match match in HexCandidateRegex.Matches(rawLine))
            {
                // This test does not depend on the match, so break drops every hex candidate on a
                // line that lacks the narrower context.
                if (!HexCodeFieldRegex.IsMatch(rawLine))
                {
                    break;
                }

                // Eight hex digits always fit in a long, and zero values are skipped.
                if (!long.TryParse(match.Groups["code"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsedHex) || parsedHex == 0)
                {
                    continue;
                }

                var decimalCode = parsedHex.ToString(CultureInfo.InvariantCulture);
                if (!seenCodes.Add(decimalCode))
                {
                    continue;
                }

                results.Add(new ApplePanicResetCodeDecodeResult
                {
                    DecimalCode = decimalCode,
                    HexCode = "0x" + parsedHex.ToString("X", CultureInfo.InvariantCulture),
                    Source = "SensorContextHex"
                });
            }

            foreach (Match match in DecimalCandidateRegex.Matches(rawLine))
            {
                var decimalCode = match.Value?.Trim();
                if (string.IsNullOrWhiteSpace(decimalCode) || !seenCodes.Add(decimalCode))
                {
                    continue;
                }

                // NumberStyles.None accepts digits only, which is what the regex matched; for
                // example 12345678 gives HexCode 0xBC614E.
                if (!long.TryParse(decimalCode, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedValue))
                {
                    continue;
                }

                results.Add(new ApplePanicResetCodeDecodeResult
                {
                    DecimalCode = decimalCode,
                    HexCode = "0x" + parsedValue.ToString("X", CultureInfo.InvariantCulture),
                    Source = "PanicContext"
                });
            }
        }

        return results;
    }
}
