/*
 * Scans panic log text for sensor-array codes and turns each recognised code into a component hint
 * with a note and a confidence score. Map splits the text into trimmed, non-blank lines. For every
 * line whose window (the line and its two neighbours) mentions a sensor keyword, it reads hex
 * literals and 3 to 8 digit decimal numbers from that window. Both kinds are brought to one
 * canonical hex key and looked up in the static MappingTable. Each match is copied into a fresh
 * result whose RawValue quotes the surrounding line, and a per-call set keeps each code to its
 * first hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services
{
    /// <summary>
    /// Holds no instance state, and its static tables are only read here, so each Map call builds
    /// its own result list and dedup set.
    /// </summary>
    public class ApplePanicSensorArrayMappingService
    {
        /// <summary>
        /// Matches only a lowercase 0x prefix followed by hex digits. An uppercase 0X literal is
        /// not picked up here, and the decimal scan also skips its digits because they follow a
        /// letter.
        /// </summary>
        private static readonly Regex HexRegex =
            new Regex(@"0x[0-9a-fA-F]+", RegexOptions.Compiled);

        /// <summary>
        /// Keywords that mark a line window as sensor-related. They are matched as case-insensitive
        /// substrings, so text such as "Missing Sensor(s)" also qualifies.
        /// </summary>
        private static readonly string[] SensorSignals =
        {
            "sensor array",
            "missing sensor"
        };

        /// <summary>
        /// Keys are the canonical forms produced by NormalizeHex and are compared ignoring case.
        /// Each entry is a template: Map copies its HexCode, Component, Note and Confidence into a
        /// new result per hit, so these shared instances are not returned. RawValue is left unset
        /// here.
        /// </summary>
        private static readonly Dictionary<string, ApplePanicSensorArrayMappingResult> MappingTable =
            new Dictionary<string, ApplePanicSensorArrayMappingResult>(StringComparer.OrdinalIgnoreCase)
            {
                ["0x4000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x4000",
                    Component = "Battery",
                    Note = "Battery / Gas Gauge hatti kontrol edilmeli.",
                    Confidence = 70
                },
                ["0x0800"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x0800",
                    Component = "Charging Port",
                    Note = "Charging Port Flex / Dock Flex hatti kontrol edilmeli.",
                    Confidence = 65
                },
                ["0x1000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x1000",
                    Component = "Proximity / Front Sensor Flex",
                    Note = "Proximity / Front Sensor Flex hatti kontrol edilmeli.",
                    Confidence = 65
                },
                ["0x1800"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x1800",
                    Component = "Charging Port + Proximity",
                    Note = "Charging Port + Proximity birlikte degerlendirilmelidir.",
                    Confidence = 60
                },
                ["0x10000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x10000",
                    Component = "Power Button Flex",
                    Note = "Power/side button flex ve board FPC hatti model ile dogrulanmalidir.",
                    Confidence = 65
                },
                ["0x40000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x40000",
                    Component = "Charging Port Flex / Dock Flex",
                    Note = "Charging/dock flex hatti model ve eslik eden kanitla dogrulanmalidir.",
                    Confidence = 70
                },
                ["0x60000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x60000",
                    Component = "Charging Port Flex / Dock Flex",
                    Note = "TAOI/TAOP ve SMC BSC failure ile alt sarj/dock flex hatti guclu adaydir; dock flex, board FPC ve ilgili sensor hatlari olcumle kontrol edilmelidir.",
                    Confidence = 78
                },
                ["0x80000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x80000",
                    Component = "Sensor Communication Line (Top Sensor / Dock Flex)",
                    Note = "0x80000 tek basina kesin parca vermez; TAOI/TAOP ve SMC BSC failure varsa alt sarj/dock flex hatti, aksi durumda ust sensor/proximity hatti olcumle ayrilmalidir.",
                    Confidence = 66
                },
                ["0x100000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x100000",
                    Component = "Proximity / Front Sensor Flex",
                    Note = "Yeni model sensor-array kaydi; ust sensor/proximity hatti model ve eslik eden kanitla dogrulanmalidir.",
                    Confidence = 64
                },
                ["0x200000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x200000",
                    Component = "Wireless Charging Flex / Back Glass",
                    Note = "Wireless charging/back glass hatti model ile dogrulanmalidir.",
                    Confidence = 65
                },
                ["0x280000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x280000",
                    Component = "Charging Port Flex / Dock Flex / Battery Communication",
                    Note = "TAOP/TAOJ veya batarya/dock kaniti ile birlikte degerlendirilmelidir; tek basina kesin parca yazilmaz.",
                    Confidence = 62
                },
                ["0x300000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x300000",
                    Component = "Charging Port Flex / Dock Flex",
                    Note = "Yeni model ailelerinde charge/dock hatti ile gorulebilir; model onceligi ile dogrulanmalidir.",
                    Confidence = 65
                },
                ["0x400000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x400000",
                    Component = "Wireless Charging Flex / Back Glass",
                    Note = "Wireless charging/back glass hatti model ile dogrulanmalidir.",
                    Confidence = 65
                },
                ["0x500000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x500000",
                    Component = "Battery Communication",
                    Note = "Battery/gas gauge hatti ancak gas gauge veya batarya data kaniti ile guclenir.",
                    Confidence = 65
                },
                ["0x1800000"] = new ApplePanicSensorArrayMappingResult
                {
                    HexCode = "0x1800000",
                    Component = "Proximity / Sensor Communication Line",
                    Note = "Yeni model proximity/sensor iletisim kodu olabilir; ust sensor, flex ve board FPC olcumle dogrulanmalidir.",
                    Confidence = 64
                }
            };

        /// <summary>
        /// Returns results in order of first appearance: line by line, with hex literals before
        /// decimal values within each window. Because windows overlap, one code can be reached from
        /// up to three lines. The added set keeps only the first hit, so RawValue comes from the
        /// earliest context line that reaches the code.
        /// </summary>
        public List<ApplePanicSensorArrayMappingResult> Map(string panicText)
        {
            // Null, empty or whitespace input yields an empty list rather than null.
            if (string.IsNullOrWhiteSpace(panicText))
            {
                return new List<ApplePanicSensorArrayMappingResult>();
            }

            var results = new List<ApplePanicSensorArrayMappingResult>();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Turns literal backslash escape sequences in the text into real line breaks. The
            // combined backslash-r-backslash-n pair is replaced first so it becomes one break
            // instead of two, although blank lines are dropped below either way.
            var normalizedText = panicText
                .Replace("\\r\\n", "\n", StringComparison.Ordinal)
                .Replace("\\n", "\n", StringComparison.Ordinal)
                .Replace("\\r", "\n", StringComparison.Ordinal);
            
            // A real carriage return only splits a line when an LF follows it. Lines are trimmed
            // and blank ones removed, so a line's neighbour in the windows below is the nearest
            // non-blank line.
            var lines = normalizedText
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            for (int i = 0; i < lines.Count; i++)
            {
                // A line is examined when it or either neighbour carries a sensor keyword, so a
                // code printed on the line after "sensor array" is still found.
                if (!IsSensorContextLine(lines, i))
                {
                    continue;
                }

                var candidateText = BuildCandidateText(lines, i);

                foreach (Match match in HexRegex.Matches(candidateText))
                {
                    var normalizedHex = NormalizeHex(match.Value);

                    // Lookup happens before the dedup check, so codes missing from the table never
                    // occupy the added set.
                    if (!MappingTable.TryGetValue(normalizedHex, out var mapped))
                    {
                        continue;
                    }

                    // HashSet.Add returns false when an earlier hex or decimal hit already took
                    // this key, which skips the repeat.
                    if (!added.Add(normalizedHex))
                    {
                        continue;
                    }

                    // RawValue is taken from line i even when the match came from a neighbouring
                    // line in the window. In that case ExtractRawValue falls back to quoting line
                    // i with the value in brackets.
                    results.Add(new ApplePanicSensorArrayMappingResult
                    {
                        RawValue = ExtractRawValue(lines, i, match.Value),
                        HexCode = mapped.HexCode,
                        Component = mapped.Component,
                        Note = mapped.Note,
                        Confidence = mapped.Confidence
                    });
                }

                // Decimal forms are converted to hex so they hit the same table keys: 2048 becomes
                // 800 and then 0x0800, and 393216 becomes 0x60000. Every 3 to 8 digit number in
                // the window is tried, and only those that land on a key produce a result.
                foreach (var decimalValue in ExtractDecimalSensorValues(candidateText))
                {
                    var normalizedHex = NormalizeDecimal(decimalValue);

                    if (!MappingTable.TryGetValue(normalizedHex, out var mapped))
                    {
                        continue;
                    }

                    if (!added.Add(normalizedHex))
                    {
                        continue;
                    }

                    results.Add(new ApplePanicSensorArrayMappingResult
                    {
                        RawValue = ExtractRawValue(lines, i, decimalValue),
                        HexCode = mapped.HexCode,
                        Component = mapped.Component,
                        Note = mapped.Note,
                        Confidence = mapped.Confidence
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Checks the line and its immediate neighbours, skipping indexes past either end of the
        /// list, for any SensorSignals substring.
        /// </summary>
        private static bool IsSensorContextLine(IReadOnlyList<string> lines, int index)
        {
            for (int i = -1; i <= 1; i++)
            {
                int lineIndex = index + i;
                if (lineIndex < 0 || lineIndex >= lines.Count)
                {
                    continue;
                }

                var normalized = lines[lineIndex].ToLowerInvariant();
                if (SensorSignals.Any(signal => normalized.Contains(signal, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Joins the same three-line window with spaces; at the first or last line only two lines
        /// are joined. The space keeps a value at the end of one line from fusing with the first
        /// token of the next.
        /// </summary>
        private static string BuildCandidateText(IReadOnlyList<string> lines, int index)
        {
            var parts = new List<string>();
            for (int i = -1; i <= 1; i++)
            {
                int lineIndex = index + i;
                if (lineIndex < 0 || lineIndex >= lines.Count)
                {
                    continue;
                }

                parts.Add(lines[lineIndex]);
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Looks on line index for a keyword (including plain "sensor") followed by the value, with
        /// no comma, semicolon, colon or line break between them, and returns that trimmed span.
        /// Regex.Escape keeps the value literal. If that line lacks the pair, the whole line is
        /// returned with the value appended in brackets, e.g. "abc [0x4000]".
        /// </summary>
        private static string ExtractRawValue(IReadOnlyList<string> lines, int index, string rawHex)
        {
            var line = lines[index];
            var lineMatch = Regex.Match(
                line,
                @"(sensor array|missing sensor|sensor)[^,\r\n;:]*" + Regex.Escape(rawHex),
                RegexOptions.IgnoreCase);

            if (lineMatch.Success)
            {
                return lineMatch.Value.Trim();
            }

            return line + " [" + rawHex + "]";
        }

        /// <summary>
        /// Lazily yields each run of 3 to 8 digits that touches no letter or digit on either side.
        /// Digits inside hex literals such as 0x4000 (preceded by x) or inside words are skipped. A
        /// run of 9 or more digits produces no match at all, not even a partial one.
        /// </summary>
        private static IEnumerable<string> ExtractDecimalSensorValues(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }

            foreach (Match match in Regex.Matches(text, @"(?<![A-Za-z0-9])(?<value>\d{3,8})(?![A-Za-z0-9])"))
            {
                var raw = match.Groups["value"].Value;
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    yield return raw;
                }
            }
        }

        /// <summary>
        /// Parses the digits as a long and formats the value as uppercase hex without padding, then
        /// reuses NormalizeHex for the prefix and the 0x0800 case. A parse failure returns an empty
        /// string instead of a key.
        /// </summary>
        private static string NormalizeDecimal(string rawDecimal)
        {
            if (!long.TryParse(rawDecimal, out var value))
            {
                return string.Empty;
            }

            return NormalizeHex("0x" + value.ToString("X"));
        }

        /// <summary>
        /// Produces the key form used by MappingTable: strips an optional 0x or 0X prefix and
        /// leading zeros, uppercases the digits and re-adds a lowercase 0x. For example "
        /// 0x00040000 " becomes 0x40000, and an all-zero value becomes 0x0.
        /// </summary>
        private static string NormalizeHex(string rawHex)
        {
            if (string.IsNullOrWhiteSpace(rawHex))
            {
                return string.Empty;
            }

            var clean = rawHex.Trim();

            if (clean.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean[2..];
            }

            clean = clean.TrimStart('0');

            if (string.IsNullOrWhiteSpace(clean))
            {
                clean = "0";
            }

            var normalized = clean.ToUpperInvariant();

            // The table stores this one code with a padding zero, so 800 is mapped back to 0x0800
            // to match its key; no other key is padded.
            return normalized is "800"
                ? "0x0800"
                : "0x" + normalized;
        }
    }
}
