/*
 * Parses typed measurement text and compares a measured reading against a board reference value.
 * TryParseValue normalises the text for the measurement kind (unit suffixes, multipliers, OL for
 * an open line) into a decimal. Compare parses the reference and the measurement with it, then
 * applies a tolerance band equal to the larger of the absolute and percentage allowances. Compare
 * returns a status, a signed delta with unit and percent, a Turkish explanation, and a flag that
 * is true when the threshold is exceeded or only one side is OL.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Tools;

public static class BoardMeasurementComparer
{
    /// <summary>
    /// Removes all spaces first, so '4.7 k' parses like '4.7k'. 'OL' in any case returns true with
    /// openLine set and value 0, before the length check.
    /// </summary>
    public static bool TryParseValue(string? text, BoardMeasurementKind kind, out decimal value, out bool openLine)
    {
        value = 0m;
        openLine = false;
        var normalized = text?.Trim().Replace(" ", string.Empty) ?? string.Empty;
        if (normalized.Equals("OL", StringComparison.OrdinalIgnoreCase)) { openLine = true; return true; }
        if (normalized.Length == 0 || normalized.Length > 80) return false;
        var scale = decimal.One;
        if (kind == BoardMeasurementKind.Resistance)
        {
            // A trailing ohm, ohms or Ω is stripped, ignoring case, before the multiplier checks.
            normalized = Regex.Replace(normalized, "(?:ohms?|Ω)$", "", RegexOptions.IgnoreCase);
            // Embedded multiplier notation: 4R7 = 4.7 Ω, 4K7 = 4700 Ω, 2M2 = 2.2 MΩ.
            // Resistance values cannot be negative.
            var embedded = Regex.Match(normalized, "^(\\d+)([RrKkM])(\\d+)$");
            if (embedded.Success)
            {
                normalized = embedded.Groups[1].Value + "." + embedded.Groups[3].Value;
                // '4K7' becomes '4.7' with scale 1000, giving 4700. Lowercase 'm' is not accepted
                // as an embedded multiplier.
                scale = embedded.Groups[2].Value switch { "K" or "k" => 1000, "M" => 1_000_000, _ => 1 };
            }
            else if (normalized.EndsWith('k') || normalized.EndsWith('K')) { scale = 1000; normalized = normalized[..^1]; }
            else if (normalized.EndsWith('M')) { scale = 1_000_000; normalized = normalized[..^1]; }
            else if (normalized.EndsWith('m')) { scale = 0.001m; normalized = normalized[..^1]; }
        }
        else if (normalized.EndsWith("mV", StringComparison.OrdinalIgnoreCase)) { scale = 0.001m; normalized = normalized[..^2]; }
        else if (normalized.EndsWith('V') || normalized.EndsWith('v')) normalized = normalized[..^1];
        // Commas become decimal points, so '0,65' gives 0.65. NumberStyles.Float also accepts
        // exponents such as '1e3'.
        if (!decimal.TryParse(normalized.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return false;
        // A large number times the mega scale can overflow decimal, which is reported as a parse
        // failure.
        try { value = parsed * scale; } catch (OverflowException) { return false; }
        // Values must lie within ±10^12, and only Voltage may be negative, so '-0.5' fails for
        // resistance but parses as a voltage.
        return value is >= -1_000_000_000_000m and <= 1_000_000_000_000m
               && (kind == BoardMeasurementKind.Voltage || value >= 0m);
    }

    public static BoardComparisonResult Compare(OpenBoardDataReading reference, string? measured, decimal percentTolerance, decimal absoluteTolerance)
    {
        // Percent-only comparison is invalid near zero and so are negative
        // fixed tolerances. Keep this guard independent of the UI controls.
        if (percentTolerance < 0m || percentTolerance > 100m || absoluteTolerance < 0m || absoluteTolerance > 1_000_000m)
            throw new ArgumentOutOfRangeException(nameof(percentTolerance));
        if (reference.HasConflict) return new("Çelişkili referans", "—", "Kaynakta aynı hat için farklı değerler var. Doğrulanmış tek referans olmadan karşılaştırma yapılmadı.", false);
        if (!TryParseValue(reference.ValueText, reference.Kind, out var expected, out var expectedOpen)) return new("Referans yok", "—", "Kaynakta sayısal değer veya OL referansı yok; değerlendirme yapılmadı.", false);
        if (!TryParseValue(measured, reference.Kind, out var actual, out var actualOpen)) return new("Geçersiz ölçüm", "—", "Türle uyumlu bir değer veya OL girin. Diyot: V/mV; voltaj: V/mV; direnç: Ω/kΩ/MΩ.", false);
        // Only OL on both sides counts as agreement (flag false). OL on one side is flagged true
        // and no numeric delta is given.
        if (expectedOpen || actualOpen)
            return expectedOpen && actualOpen ? new("OL ile uyumlu", "—", "Kaynak ve ölçüm OL. Bu sonuç tek başına hattın çalıştığını kanıtlamaz.", false) : new("OL / sayısal farkı", "—", "Bir tarafta OL, diğer tarafta sayısal değer var. Model, ölçüm noktası, prob yönü ve kart koşulunu doğrulayın.", true);
        var delta = actual - expected;
        // E.g. expected 3.3 V with 5% and absolute 0.05: the percentage allowance 0.165 is larger,
        // so 3.4 (delta 0.1) is within and 3.5 (delta 0.2) is outside.
        var allowed = Math.Max(absoluteTolerance, Math.Abs(expected) * percentTolerance / 100m);
        var outside = Math.Abs(delta) > allowed;
        // The percent is computed in double for display only, and it is skipped when the reference
        // is 0 because the division would be by zero.
        var percentText = expected == 0m ? "yüzde hesaplanmaz (referans 0)" : "%" + ((double)delta / (double)Math.Abs(expected) * 100.0).ToString("+0.##;-0.##;0", CultureInfo.CurrentCulture);
        // Every kind other than Resistance is shown in volts.
        var unit = reference.Kind == BoardMeasurementKind.Resistance ? "Ω" : "V";
        return new(outside ? delta > 0m ? "Referanstan yüksek" : "Referanstan düşük" : "Seçilen eşikle uyumlu", $"{delta.ToString("+0.######;-0.######;0", CultureInfo.CurrentCulture)} {unit} ({percentText})", outside ? "Kullanıcı eşiği aşıldı. Aynı koşullarda tekrar ölçün; hat üzerindeki bağlantı ve ara elemanları inceleyin. Tek başına entegre arızası veya kısa devre kararı değildir." : "Seçilen karşılaştırma eşiği içinde. Çalışma voltajı, sinyal ve arıza belirtisiyle birlikte değerlendirin.", outside);
    }
}
