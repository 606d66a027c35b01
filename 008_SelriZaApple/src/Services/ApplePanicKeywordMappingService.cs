using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Maps well-known panic keywords (sensor names, kexts, subsystems) to the part they point at. A
/// keyword maps once, with the first line that names it as its source.
/// </summary>
public class ApplePanicKeywordMappingService
{
    private static readonly (string Keyword, string Component, int Confidence, string Note)[] Keywords =
    [
        ("mic1", "Alt mikrofon / Dock flex", 70, "Sensor listesinde alt mikrofon yok."),
        ("mic2", "Ust mikrofon / Power flex", 65, "Sensor listesinde ust mikrofon yok."),
        ("prs0", "Barometre / Power flex", 65, "Basinc sensoru okunamadi."),
        ("tg0b", "Batarya / Batarya konnektoru", 70, "Batarya sicaklik sensoru okunamadi."),
        ("tg0v", "Batarya / Batarya konnektoru", 60, "Batarya sensoru okunamadi."),
        ("mesa", "Touch ID / Home tusu", 60, "Mesa (Touch ID) yaniti yok."),
        ("aop", "AOP / Sensor hub", 45, "Always-on processor panic kaydi."),
        ("baseband", "Baseband / Modem", 55, "Baseband alt sistemi hata verdi."),
        ("bbpv", "Baseband / Modem", 55, "Baseband kapatma/baslatma hatasi."),
        ("ans2", "NAND / Depolama", 60, "NAND denetleyicisi (ANS) hatasi."),
        ("nand", "NAND / Depolama", 50, "Depolama hatasi izi."),
        ("thermalmonitord", "Termal / Sensorler", 50, "thermalmonitord yanit vermedi."),
        ("watchdog", "Watchdog / Kernel", 40, "Watchdog zaman asimi."),
        ("isp", "Kamera / ISP", 50, "Kamera goruntu islemcisi hatasi."),
        ("camera", "Kamera modulu", 50, "Kamera alt sistemi hatasi."),
        ("i2c", "I2C hatti / Sensor flex", 50, "I2C hattinda iletisim hatasi."),
        ("charger", "Sarj IC / Dock", 50, "Sarj denetleyicisi hatasi."),
        ("tristar", "Tristar / Sarj IC", 60, "Tristar/Hydra sarj IC hatasi."),
    ];

    private static readonly string[] CameraFaultMarkers = ["isp", "camera", "h10camin", "h11camin", "applecamin", "cam flash", "rear camera", "front camera"];

    public List<ApplePanicKeywordMappingResult> Map(string text)
    {
        var results = new List<ApplePanicKeywordMappingResult>();
        if (string.IsNullOrWhiteSpace(text))
            return results;

        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var (keyword, component, confidence, note) in Keywords)
        {
            var line = lines.FirstOrDefault(l => ContainsWord(l, keyword));
            if (line is null || (keyword is "isp" or "camera" && !HasCameraFault(line)))
                continue;
            results.Add(new ApplePanicKeywordMappingResult
            {
                Keyword = keyword,
                Component = component,
                Confidence = confidence,
                Note = note,
                SourceLine = line.Length > 300 ? line[..300] : line
            });
        }

        return results;
    }

    /// <summary>True when the text names a camera part or the ISP (whole words, any case).</summary>
    public static bool HasCameraFault(string text)
    {
        return !string.IsNullOrWhiteSpace(text) && CameraFaultMarkers.Any(marker => ContainsWord(text, marker));
    }

    private static bool ContainsWord(string text, string word)
    {
        var index = 0;
        while ((index = text.IndexOf(word, index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var before = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            var afterIndex = index + word.Length;
            var after = afterIndex >= text.Length || !char.IsLetter(text[afterIndex]);
            if (before && after)
                return true;
            index = afterIndex;
        }

        return false;
    }
}
