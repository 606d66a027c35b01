using System.Globalization;

namespace SelriZa.Diagnostics;

/// <summary>A short bench guide shown in the measurement window's reference tab.</summary>
public sealed record ElectronicsGuide(string Title, string Text);

/// <summary>
/// Bench reference for the measurement window: SMD marking codes, resistor colour bands, Ohm's law
/// and short measurement guides. Invalid input throws InvalidDataException, which the window shows.
/// </summary>
public static class ElectronicsReference
{
    /// <summary>Colour names in band order: 0-9 are digits, then gold and silver.</summary>
    public static IReadOnlyList<string> Colors { get; } =
        ["Siyah", "Kahverengi", "Kırmızı", "Turuncu", "Sarı", "Yeşil", "Mavi", "Mor", "Gri", "Beyaz", "Altın", "Gümüş"];

    private static readonly Dictionary<int, decimal> ToleranceByColor = new()
    {
        [1] = 1m, [2] = 2m, [5] = 0.5m, [6] = 0.25m, [7] = 0.1m, [8] = 0.05m, [10] = 5m, [11] = 10m
    };

    private static readonly Dictionary<char, decimal> ToleranceByLetter = new()
    {
        ['B'] = 0.1m, ['C'] = 0.25m, ['D'] = 0.5m, ['F'] = 1m, ['G'] = 2m, ['J'] = 5m, ['K'] = 10m, ['M'] = 20m
    };

    public static IReadOnlyList<ElectronicsGuide> Guides { get; } =
    [
        new("Hat kısası (diyot modu)", "Kart enerjisizken siyah prob şaseye, kırmızı prob hattın kondansatörüne. 0,000-0,050 V kısa hattı gösterir; aynı model sağlam kartla karşılaştırın."),
        new("Direnç ölçümü", "Devre üzerinde ölçülen direnç paralel yollar yüzünden etikettekinden düşük çıkabilir. Şüphede bir ucunu kaldırıp ölçün."),
        new("Kondansatör", "Kısa gösteren hatta kondansatörleri tek tek sökerek veya termal kamera / alkol ile ısınanı bularak ilerleyin."),
        new("Akım çekişi", "USB veya batarya soketinden besleyip power tuşuna basın. Tuşa basmadan akım çekiliyorsa hatta kısa arayın.")
    ];

    /// <summary>
    /// Reads an SMD marking: "472" or "1002" (digits and a power of ten), "4R7" (R as the decimal
    /// point), optionally followed by a tolerance letter ("222 J"). Resistors give ohms, capacitors
    /// picofarads, inductors microhenries. A code that already carries a unit ("470 pF") is echoed.
    /// </summary>
    public static string DecodeText(ComponentKind kind, string? code)
    {
        var text = (code ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
        if (text.Length == 0)
            throw new InvalidDataException("Kod girin.");

        string tolerance = string.Empty;
        if (text.Length > 1 && ToleranceByLetter.TryGetValue(text[^1], out var percent) && !char.IsDigit(text[^1]))
        {
            tolerance = $" ±%{percent.ToString("G", CultureInfo.InvariantCulture)}";
            text = text[..^1];
        }

        decimal value;
        if (text.Contains('R') && text.Replace("R", string.Empty).All(char.IsDigit) && text.Count(c => c == 'R') == 1)
            value = decimal.Parse((text.StartsWith('R') ? "0" : string.Empty) + text.Replace('R', '.'), CultureInfo.InvariantCulture);
        else if (text.Length is 3 or 4 && text.All(char.IsDigit))
            value = decimal.Parse(text[..^1], CultureInfo.InvariantCulture) * Pow10(text[^1] - '0');
        else if (text.Any(char.IsLetter) && char.IsDigit(text[0]))
            return code!.Trim();
        else
            throw new InvalidDataException("Kod okunamadı. Örnek: 472, 4R7, 222 J.");

        var unit = kind switch
        {
            ComponentKind.Capacitor => "pF",
            ComponentKind.Inductor => "µH",
            _ => "Ω"
        };
        return value.ToString("G", CultureInfo.InvariantCulture) + " " + unit + tolerance;
    }

    /// <summary>Four-band resistor: two digit bands, a multiplier band (gold ×0.1, silver ×0.01) and a tolerance band.</summary>
    public static (decimal Ohms, decimal Tolerance) ColorResistance(int first, int second, int multiplier, int tolerance)
    {
        if (first is < 0 or > 9 || second is < 0 or > 9)
            throw new InvalidDataException("İlk iki bant rakam rengi olmalı (siyah-beyaz).");
        if (multiplier is < 0 or > 11)
            throw new InvalidDataException("Çarpan bandı seçilmeli.");
        if (!ToleranceByColor.TryGetValue(tolerance, out var percent))
            throw new InvalidDataException("Tolerans bandı kahverengi, kırmızı, yeşil, mavi, mor, gri, altın veya gümüş olmalı.");

        var factor = multiplier switch { 10 => 0.1m, 11 => 0.01m, _ => Pow10(multiplier) };
        return ((first * 10 + second) * factor, percent);
    }

    /// <summary>Any two of voltage, current and resistance give the third and the power.</summary>
    public static (decimal Volts, decimal Amps, decimal Ohms, decimal Watts) OhmsLaw(decimal? volts, decimal? amps, decimal? ohms)
    {
        if (volts.HasValue && amps.HasValue)
            return amps.Value == 0 ? throw new InvalidDataException("Akım sıfır olamaz.") : (volts.Value, amps.Value, volts.Value / amps.Value, volts.Value * amps.Value);
        if (volts.HasValue && ohms.HasValue)
            return ohms.Value == 0 ? throw new InvalidDataException("Direnç sıfır olamaz.") : (volts.Value, volts.Value / ohms.Value, ohms.Value, volts.Value * volts.Value / ohms.Value);
        if (amps.HasValue && ohms.HasValue)
            return (amps.Value * ohms.Value, amps.Value, ohms.Value, amps.Value * amps.Value * ohms.Value);
        throw new InvalidDataException("V, I ve R değerlerinden en az ikisini girin.");
    }

    private static decimal Pow10(int exponent)
    {
        var result = 1m;
        for (var i = 0; i < exponent; i++)
            result *= 10;
        return result;
    }
}
