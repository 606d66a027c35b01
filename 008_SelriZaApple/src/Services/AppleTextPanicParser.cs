/*
 * Turns the text of an Apple panic log into an ApplePanicParseResult with product model, incident
 * id, panic string, panic type and timestamp; the text may be plain lines, JSON-like or collapsed
 * onto one line. Parse first rewrites the text into one newline-separated form. It then tries
 * anchored key/value regexes per field, fills any field still null from line-prefix lookups and
 * heuristic scans, and finally infers a panic type from keywords. The helpers are static and share
 * only the read-only regexes and model set. CanParse is a separate check on file extension that
 * Parse does not consult.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SelriZa.Apple.Interfaces;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services
{
    /// <summary>
    /// Text-based IApplePanicParser whose extracted fields are best-effort and stay null when
    /// nothing usable is found.
    /// </summary>
    public class AppleTextPanicParser : IApplePanicParser
    {
        /// <summary>
        /// The field regexes share one shape. The key must start a line or follow "{", "[", ","
        /// (plus spaces) or a quote, may be quoted, and is followed by ":" or "=". The captured
        /// value stops at a quote, newline, comma or "}". (?im) makes "^" match at each line start
        /// and keys case-insensitive, so {"incident_id": "ABC-1", ...} yields ABC-1.
        /// </summary>
        private static readonly Regex IncidentIdRegex = new(
            @"(?im)(?:^|[{\[,]\s*|""\s*)(?:incident(?:\s+identifier|\s+id)?|incidentid|incident_id)""?\s*[:=]\s*""?(?<value>[^""\n,}]+)",
            RegexOptions.Compiled);


        /// <summary>
        /// Unlike the other field regexes, the value is matched lazily up to a quote that ends the
        /// line, a quote followed by a comma, or the line end, so commas inside a panic message are
        /// kept.
        /// </summary>
        private static readonly Regex PanicStringRegex = new(
            @"(?im)(?:^|[{\[,]\s*|""\s*)(?:panicstring|panic string|panic_string)""?\s*[:=]\s*""?(?<value>.+?)(?:""$|""\s*,|$)",
            RegexOptions.Compiled);


        private static readonly Regex PanicTypeRegex = new(
            @"(?im)(?:^|[{\[,]\s*|""\s*)(?:panictype|panic type|bug_type|bug type)""?\s*[:=]\s*""?(?<value>[^""\n,}]+)",
            RegexOptions.Compiled);


        /// <summary>
        /// The loose "date" and "time" keys can hit other fields; values that do not parse as dates
        /// are dropped later by ParseTimestamp.
        /// </summary>
        private static readonly Regex TimestampRegex = new(
            @"(?im)(?:^|[{\[,]\s*|""\s*)(?:timestamp|time stamp|date|capturetime|capture time|time)""?\s*[:=]\s*""?(?<value>[^""\n,}]+)",
            RegexOptions.Compiled);


        /// <summary>
        /// Values from this regex are used only when no iPhone identifier appears anywhere in the
        /// text.
        /// </summary>
        private static readonly Regex ProductRegex = new(
            @"(?im)(?:^|[{\[,]\s*|""\s*)(?:product|model|productname|product name)""?\s*[:=]\s*""?(?<value>[^""\n,}]+)",
            RegexOptions.Compiled);


        /// <summary>
        /// The lookarounds reject identifiers glued to other letters or digits, so "xiPhone17,3"
        /// and "iPhone17,34" give no match at all.
        /// </summary>
        private static readonly Regex AppleHardwareModelRegex = new(
            @"(?<![A-Za-z0-9])(?<value>iPhone\d{1,2},\d)(?![A-Za-z0-9])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);


        /// <summary>
        /// When several identifiers appear in one log, the first one found in this set wins over
        /// earlier ones outside it; lookups ignore case.
        /// </summary>
        private static readonly HashSet<string> KnownProductModels = new(StringComparer.OrdinalIgnoreCase)
        {
            "iPhone16,1",
            "iPhone16,2",
            "iPhone17,1",
            "iPhone17,2",
            "iPhone17,3",
            "iPhone17,4",
            "iPhone17,5",
            "iPhone18,1",
            "iPhone18,2",
            "iPhone18,3",
            "iPhone18,4",
            "iPhone18,5"
        };


        /// <summary>
        /// Not anchored and, without Singleline, "." stops at a newline, so this takes from the
        /// first "panic(cpu" anywhere up to the end of that line.
        /// </summary>
        private static readonly Regex InlineKernelPanicRegex = new(
            @"panic\(cpu.*",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);


        /// <summary>
        /// Every alternative must start a line; the earliest such line in the text wins, whichever
        /// alternative it matches.
        /// </summary>
        private static readonly Regex PanicStringLineRegex = new(
            @"(?im)^panic\(cpu.*$|^userspace watchdog timeout.*$|^panic full string.*$|^panic string.*$",
            RegexOptions.Compiled);

        /// <summary>
        /// Accepts only the four listed extensions, which must include the leading dot; case and
        /// surrounding whitespace are ignored, so " .IPS " passes but "ips" does not.
        /// </summary>
        public bool CanParse(string fileExtension)
        {
            if (string.IsNullOrWhiteSpace(fileExtension))
            {
                return false;
            }


            var normalized = fileExtension.Trim().ToLowerInvariant();
            return normalized == ".panic" ||
                   normalized == ".log" ||
                   normalized == ".txt" ||
                   normalized == ".ips";
        }

        /// <summary>
        /// First-pass values are assigned before the ??= fallbacks, so fallbacks only fill fields
        /// the anchored regexes left null. RawText holds the normalized text, not the input as
        /// given.
        /// </summary>
        public ApplePanicParseResult Parse(string fileName, string rawText)
        {
            var normalized = NormalizeForParsing(rawText);
            var result = new ApplePanicParseResult
            {
                FileName = fileName ?? string.Empty,
                RawText = normalized
            };

            // A bare iPhone identifier anywhere in the text beats a product/model key, whose value
            // is used without normalization.
            result.ProductModel = DetectBestProductModel(normalized) ?? CleanExtractedValue(MatchValue(ProductRegex, normalized));
            result.IncidentId = CleanExtractedValue(MatchValue(IncidentIdRegex, normalized));
            result.PanicString = CleanExtractedValue(MatchValue(PanicStringRegex, normalized));
            result.PanicType = ValidatePanicType(CleanExtractedValue(MatchValue(PanicTypeRegex, normalized)));
            result.Timestamp = ParseTimestamp(CleanExtractedValue(MatchValue(TimestampRegex, normalized)));

            // Fallback lines must start with one of the keys, and the value is kept only if it
            // contains an iPhone identifier.
            result.ProductModel ??= NormalizeLikelyProductModel(ExtractTokenValue(normalized, "product", "model", "productname", "product name"));
            result.PanicString ??= ExtractPanicStringFallback(normalized);
            result.IncidentId ??= ExtractIncidentIdFallback(normalized);
            // ExtractPanicTypeFallback already falls back to keyword inference, so the check below
            // only changes the result when a bug_type or panic type line gave a value that
            // ValidatePanicType rejected, such as a date.
            result.PanicType ??= ValidatePanicType(ExtractPanicTypeFallback(normalized, result.PanicString));
            result.Timestamp ??= ExtractTimestampFallback(normalized);

            if (string.IsNullOrWhiteSpace(result.PanicType))
            {
                result.PanicType = InferPanicType(result.PanicString, normalized);
            }



            return result;
        }

        /// <summary>
        /// Returns the trimmed value, or null for blank input, text over 80 characters, anything
        /// either culture parses as a date/time, or text beginning with a four-digit-year, month
        /// and day pattern even when more text follows.
        /// </summary>
        private static string? ValidatePanicType(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var trimmed = value.Trim();

            // reject long descriptive junk
            if (trimmed.Length > 80)
            {
                return null;
            }

            // reject timestamps misclassified as panic type
            if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out _) ||
                DateTimeOffset.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out _))
            {
                return null;
            }

            // reject date-like values
            if (Regex.IsMatch(trimmed, @"^\d{4}[-/.]\d{1,2}[-/.]\d{1,2}"))
            {
                return null;
            }

            return trimmed;
        }


        /// <summary>
        /// Null or whitespace-only input becomes the empty string, which makes every later
        /// extraction return null. Escaped "\r\n" pairs are replaced before single "\n" and "\r",
        /// so one escaped CRLF becomes one newline, not two.
        /// </summary>
        private static string NormalizeForParsing(string? rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return string.Empty;
            }

            // First normalize actual CRLF/CR line breaks
            var normalized = rawText
                .Replace("\r\n", "\n")
                .Replace('\r', '\n');

            // Then normalize escaped line breaks that Apple sometimes emits in JSON-like text
            normalized = normalized
                .Replace("\\r\\n", "\n", StringComparison.Ordinal)
                .Replace("\\n", "\n", StringComparison.Ordinal)
                .Replace("\\r", "\n", StringComparison.Ordinal)
                .Replace("\\t", "\t", StringComparison.Ordinal)
                .Replace("\\\"", "\"", StringComparison.Ordinal)
                .Replace("\\\\", "\\", StringComparison.Ordinal);

            // Extra heuristic for collapsed "panic(cpu ...)" logs:
            // if we still have no real line breaks and the text looks like a single blob,
            // split at common Apple field starts so downstream parsers can find PanicString/etc.
            if (!normalized.Contains('\n') && normalized.Contains("\",", StringComparison.Ordinal))
            {
                // Only text that is still one line reaches this split. Breaking after each
                // quote-comma puts every JSON-like field on its own line, so the "^" anchors and
                // ExtractTokenValue can find it.
                normalized = normalized.Replace("\",", "\",\n", StringComparison.Ordinal);
            }

            if (!normalized.Contains('\n') &&
                normalized.Contains("panic(", StringComparison.OrdinalIgnoreCase))
            {
                // Runs only if the previous split added no line break; it cuts before known field
                // names that follow a space.
                normalized = normalized
                    .Replace(" panic(", "\npanic(", StringComparison.OrdinalIgnoreCase)
                    .Replace(" panicString", "\npanicString", StringComparison.OrdinalIgnoreCase)
                    .Replace(" incident_id", "\nincident_id", StringComparison.OrdinalIgnoreCase)
                    .Replace(" bug_type", "\nbug_type", StringComparison.OrdinalIgnoreCase)
                    .Replace(" timestamp", "\ntimestamp", StringComparison.OrdinalIgnoreCase);
            }

            return normalized.Trim();
        }

        /// <summary>
        /// Returns the trimmed "value" group when it matched, otherwise the whole match; null for
        /// no match or a blank result.
        /// </summary>
        private static string? MatchValue(Regex regex, string? rawText)
        {
            if (regex == null || string.IsNullOrWhiteSpace(rawText))
            {
                return null;
            }

            var match = regex.Match(rawText);
            if (!match.Success)
            {
                return null;
            }

            var value = match.Groups["value"].Success
                ? match.Groups["value"].Value
                : match.Value;

            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Collects every identifier in the text, fixes its casing and removes duplicates, keeping
        /// the order of appearance. If any candidate is in KnownProductModels, the first such one
        /// is returned even when others come earlier; otherwise the first candidate goes through
        /// NormalizeLikelyProductModel.
        /// </summary>
        private static string? DetectBestProductModel(string? rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return null;
            }

            var candidates = AppleHardwareModelRegex.Matches(rawText)
                .Cast<Match>()
                .Select(match => NormalizeProductModel(match.Value))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var preferred = candidates.FirstOrDefault(value => KnownProductModels.Contains(value));
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return preferred;
            }

            return NormalizeLikelyProductModel(candidates.FirstOrDefault());
        }

        /// <summary>
        /// Returns null unless the value contains an iPhone identifier, and otherwise returns it
        /// with canonical casing. iPhone17,9 is the only identifier remapped, to iPhone17,5.
        /// </summary>
        private static string? NormalizeLikelyProductModel(string? value)
        {
            var normalized = NormalizeProductModel(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            if (KnownProductModels.Contains(normalized))
            {
                return normalized;
            }

            if (normalized.Equals("iPhone17,9", StringComparison.OrdinalIgnoreCase))
            {
                return "iPhone17,5";
            }

            return normalized;
        }

        /// <summary>
        /// Finds the first identifier inside a longer string and rewrites its prefix. Cutting the
        /// first six characters (the length of "iphone") keeps the numeric part, so "IPHONE17,1"
        /// becomes "iPhone17,1".
        /// </summary>
        private static string? NormalizeProductModel(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var match = AppleHardwareModelRegex.Match(value);
            if (!match.Success)
            {
                return null;
            }

            var digits = match.Groups["value"].Value.Trim();
            return $"iPhone{digits["iphone".Length..]}";
        }

        /// <summary>
        /// Three tiers, each tried only if the one before found nothing. First a line starting with
        /// one of the panic/watchdog prefixes, then "panic(cpu" anywhere within a line, then the
        /// first line mentioning "watchdog" or "panic" at all.
        /// </summary>
        private static string? ExtractPanicStringFallback(string? rawText)
        {
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return null;
            }

            // Prefer the actual panic(...) line, not broader "panic" text.
            var panicLine = PanicStringLineRegex.Match(rawText);
            if (panicLine.Success)
            {
                return CleanExtractedValue(panicLine.Value);
            }

            var inlinePanic = InlineKernelPanicRegex.Match(rawText);
            if (inlinePanic.Success)
            {
                return CleanExtractedValue(inlinePanic.Value);
            }

            var lines = rawText.Split('\n').Select(x => x.Trim());
            return CleanExtractedValue(
                lines.FirstOrDefault(x =>
                    x.IndexOf("watchdog", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    x.IndexOf("panic", StringComparison.OrdinalIgnoreCase) >= 0));
        }


        private static string? ExtractIncidentIdFallback(string? rawText)
        {
            return ExtractTokenValue(rawText, "incident_id", "incident id", "incident identifier", "incidentid");
        }

        /// <summary>
        /// Only a line that starts with one of these keys counts; without one, the type is inferred
        /// from the panic string and raw text.
        /// </summary>
        private static string? ExtractPanicTypeFallback(string? rawText, string? panicString)
        {
            // Do not treat generic text blobs as panic type.
            var value = ExtractTokenValue(rawText, "bug_type", "bug type", "panictype", "panic type");
            if (string.IsNullOrWhiteSpace(value))
            {
                return InferPanicType(panicString, rawText);
            }

            return value;
        }

        private static DateTimeOffset? ExtractTimestampFallback(string? rawText)
        {
            return ParseTimestamp(ExtractTokenValue(rawText, "timestamp", "captureTime", "capture time", "time", "date"));
        }



        /// <summary>
        /// Scans lines in text order and returns the cleaned text after the separator on the first
        /// line that starts with any key. The case-insensitive prefix test means "time" also
        /// matches a "timestamp" line. A colon anywhere on the line wins over "=", so "key=a:b"
        /// gives "b". Lines with no separator, or nothing after it, are skipped.
        /// </summary>
        private static string? ExtractTokenValue(string? rawText, params string[] keys)
        {
            if (string.IsNullOrWhiteSpace(rawText) || keys == null || keys.Length == 0)
            {
                return null;
            }

            var lines = rawText.Split('\n');
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                foreach (var key in keys)
                {
                    if (!line.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var separatorIndex = line.IndexOf(':');
                    if (separatorIndex < 0)
                    {
                        separatorIndex = line.IndexOf('=');
                    }

                    if (separatorIndex < 0 || separatorIndex + 1 >= line.Length)
                    {
                        continue;
                    }

                    return CleanExtractedValue(line[(separatorIndex + 1)..]);
                }
            }

            return null;
        }

        /// <summary>
        /// Strips outer whitespace, then surrounding quotes, then surrounding commas. Escaped and
        /// real line breaks become spaces and runs of spaces collapse, so a quoted two-line value
        /// comes back as one line; blank results become null.
        /// </summary>
        private static string? CleanExtractedValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var cleaned = value
                .Trim()
                .Trim('"')
                .Trim(',')
                .Trim();

            cleaned = cleaned
                .Replace("\\n", " ", StringComparison.Ordinal)
                .Replace("\\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal);

            // Loops because one Replace pass turns four spaces into two, not one.
            while (cleaned.Contains("  ", StringComparison.Ordinal))
            {
                cleaned = cleaned.Replace("  ", " ", StringComparison.Ordinal);
            }

            return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
        }


        /// <summary>
        /// Tries the invariant culture before the current one, so machine settings only decide text
        /// the invariant culture rejects; returns null if both fail.
        /// </summary>
        private static DateTimeOffset? ParseTimestamp(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }


            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var invariant))
            {
                return invariant;
            }


            if (DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var current))
            {
                return current;
            }


            return null;
        }

        /// <summary>
        /// Checks run in priority order and the first hit wins, so "panic(cpu 0): watchdog timeout"
        /// gives "watchdog", not "kernel_panic", and "userspace watchdog" is tested before plain
        /// "watchdog". Only the last check reads the raw text; null when nothing matches.
        /// </summary>
        private static string? InferPanicType(string? panicString, string? rawText)
        {
            var safePanicString = panicString ?? string.Empty;

            if (safePanicString.IndexOf("userspace watchdog", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "userspace_watchdog";
            }

            if (safePanicString.IndexOf("watchdog", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "watchdog";
            }

            if (safePanicString.IndexOf("thermal", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "thermal";
            }

            if (safePanicString.IndexOf("sensor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "sensor";
            }

            if (safePanicString.IndexOf("panic(cpu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                safePanicString.IndexOf("kernel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "kernel_panic";
            }

            if (!string.IsNullOrWhiteSpace(rawText) &&
                rawText.IndexOf("panic", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "panic";
            }

            return null;
        }
    }
}
