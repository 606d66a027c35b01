/*
 * Grades merged hardware test text into a transfer state by searching it for start, completion and
 * result markers and by counting test lines. Validate returns Completed or CompletedWithWarnings
 * when both a completion marker and a result line are present, Partial when only result lines or
 * enough test lines exist, and Failed otherwise. It adds a warning for each missing marker kind.
 * All matching is case-insensitive substring search, and IsHardwareTestLine reuses the same three
 * marker lists.
 */
using System;
using SelriZa.Android.Models;
using SelriZa.Android;
using System.Linq;

namespace SelriZa.Android.Services
{
    public sealed class HardwareTestLogValidationService
    {
        /// <summary>
        /// Any one of these found anywhere in the text sets HasCompletionMarker.
        /// </summary>
        private static readonly string[] CompletionMarkers =
        {
            "Cihaz donanim testi tamamlandi",
            "Cihaz donanim testi tamamlandi",
            "test tamamlandi",
            "==== SONUC ====",
            "== Genel Sonuc ==",
            "Genel Durum:",
            "__STATUS__:COMPLETED",
            "COMPLETED"
        };

        private static readonly string[] StartMarkers =
        {
            "Cihaz donanim testi baslat",
            "Telefon tarafinda cihaz donanim testi",
            "SelriZa Hardware Test Log",
            "==== TEST BASLADI ====",
            "__STATUS__:RUNNING"
        };

        /// <summary>
        /// Matched as substrings within a line, so short entries such as "OK" or "WARN" also match
        /// inside longer words.
        /// </summary>
        private static readonly string[] ResultMarkers =
        {
            "PASS",
            "FAIL",
            "RESTRICTED_BY_OS",
            "RESTRICTED",
            "PERMISSION_MISSING",
            "PERMISSION_DENIED",
            "PERMISSION_REQUIRED",
            "ENVIRONMENT_REQUIRED",
            "MANUAL_REQUIRED",
            "USER_CONFIRM_REQUIRED",
            "SKIP",
            "SKIPPED",
            "NOT_SUPPORTED",
            "CAPABILITY_ONLY",
            "TIMEOUT",
            "WARNING",
            "WARN",
            "INFO",
            "OK"
        };

        /// <summary>
        /// Null is treated as empty, which returns Failed and not usable without any scanning.
        /// </summary>
        public HardwareTestLogValidationResult Validate(string? content)
        {
            var text = content ?? string.Empty;
            var result = new HardwareTestLogValidationResult
            {
                IsEmpty = string.IsNullOrWhiteSpace(text)
            };

            if (result.IsEmpty)
            {
                result.State = HardwareTestLogTransferState.Failed;
                result.Message = "Log bos veya okunamadi.";
                result.Warnings.Add("Kaydedilecek test logu bulunamadi.");
                return result;
            }

            var lines = text.Replace("\r", string.Empty)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Counts lines that carry a test tag or any marker. The count only decides the result
            // when no result line is found, since any result line already qualifies for Partial.
            result.TestLineCount = lines.Count(IsHardwareTestLine);
            result.HasStartMarker = StartMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
            result.HasCompletionMarker = CompletionMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
            result.HasResultStatusLine = lines.Any(line => ResultMarkers.Any(marker => line.Contains(marker, StringComparison.OrdinalIgnoreCase)));

            if (!result.HasStartMarker)
            {
                result.Warnings.Add("Baslangic marker'i bulunamadi.");
            }
            if (!result.HasCompletionMarker)
            {
                result.Warnings.Add("Tamamlanma marker'i bulunamadi.");
            }
            if (!result.HasResultStatusLine)
            {
                result.Warnings.Add("PASS/FAIL/SKIP gibi test sonuc satirlari bulunamadi.");
            }

            if (result.HasCompletionMarker && result.HasResultStatusLine)
            {
                // At this point the only possible warning is the missing start marker, so
                // Completed needs all three marker kinds.
                result.State = result.Warnings.Count == 0
                    ? HardwareTestLogTransferState.Completed
                    : HardwareTestLogTransferState.CompletedWithWarnings;
                result.IsUsable = true;
                result.Message = "Log transferi tamamlandi.";
                return result;
            }

            // Example: twelve [TEST] lines with no result word and no completion marker give
            // Partial, while nine such lines fall through to Failed.
            if (result.TestLineCount >= 10 || result.HasResultStatusLine)
            {
                result.State = HardwareTestLogTransferState.Partial;
                result.IsUsable = true;
                result.Message = "Kismi log alindi.";
                return result;
            }

            // Failed text is marked not usable, and the coordinator's ChooseFinalState then keeps
            // a requested Failed or Cancelled state.
            result.State = HardwareTestLogTransferState.Failed;
            result.IsUsable = false;
            result.Message = "Log kalitesi analiz icin yeterli degil.";
            result.Warnings.Add("Minimum test satiri sayisi saglanamadi.");
            return result;
        }

        /// <summary>
        /// [TEST-OZET] is the tag the coordinator adds to summary lines, so every summary line
        /// counts as a test line.
        /// </summary>
        private static bool IsHardwareTestLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            return line.Contains("[TEST]", StringComparison.OrdinalIgnoreCase)
                || line.Contains("[TEST-OZET]", StringComparison.OrdinalIgnoreCase)
                || line.Contains("[RF-", StringComparison.OrdinalIgnoreCase)
                || StartMarkers.Any(marker => line.Contains(marker, StringComparison.OrdinalIgnoreCase))
                || CompletionMarkers.Any(marker => line.Contains(marker, StringComparison.OrdinalIgnoreCase))
                || ResultMarkers.Any(marker => line.Contains(marker, StringComparison.OrdinalIgnoreCase));
        }
    }
}
