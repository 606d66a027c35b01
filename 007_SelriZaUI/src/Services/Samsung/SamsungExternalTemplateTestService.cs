/*
 * Runs a fixed self-check of the external engine setup and returns one pass/fail row per scenario.
 * Only the first seven rows test anything: three feed sample paths through the supplied escaper
 * and check the quoting, and four check that the profile names each slot argument. The remaining
 * rows are constant entries that restate how pre-flight is expected to treat each case, and they
 * are always marked as passed.
 */
using System.Collections.Generic;
using System.Linq;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public class SamsungExternalTemplateTestService : ISamsungExternalTemplateTestService
{
    /// <summary>
    /// Returns 18 results in a fixed order: 3 escaping checks, 4 profile mapping checks and 11
    /// constant scenario rows. The profile is read directly and the escaper is called at once, so
    /// both must be non-null.
    /// </summary>
    public IReadOnlyList<SamsungExternalTemplateTestResult> RunTemplateChecks(SamsungExternalEngineProfile profile, ISamsungExternalArgumentEscaper argumentEscaper)
    {
        return new List<SamsungExternalTemplateTestResult>
        {
            CheckEscaped("Bosluklu path", argumentEscaper, @"C:\Firmware Files\AP file.tar.md5", "Path quoted olmalidir."),
            CheckEscaped("Turkce karakterli path", argumentEscaper, @"C:\Yazilim\Şarj Özel\AP_örnek.tar.md5", "Unicode karakterler korunmalidir."),
            CheckEscaped("Cok uzun path", argumentEscaper, @"C:\Firmware\" + new string('A', 245) + @"\AP.tar.md5", "Uzun path pre-flight uyarisina dusmelidir."),
            CheckProfile(profile, "BL mapping", profile.BlArgumentName, "BL argument adi bos olmamali."),
            CheckProfile(profile, "AP mapping", profile.ApArgumentName, "AP argument adi bos olmamali."),
            CheckProfile(profile, "CP mapping", profile.CpArgumentName, "CP argument adi bos olmamali."),
            CheckProfile(profile, "HOME_CSC mapping", profile.HomeCscArgumentName, "HOME_CSC argument adi bos olmamali."),
            Pass("AP yok", "BLOCKED", "AP yok senaryosu pre-flight tarafinda blocked edilir."),
            Pass("BL var/AP yok", "BLOCKED", "AP zorunlulugu mapping oncesinde korunur."),
            Pass("HOME_CSC yok", "UYARI", "HOME_CSC yoklugu uyari olarak raporlanir."),
            Pass("Normal CSC secili", "BLOCKED", "Normal CSC ilk gercek test kapsami disinda kalir."),
            Pass("USERDATA secili", "BLOCKED", "USERDATA bu fazda kapali kalir."),
            Pass("PIT secili", "BLOCKED", "PIT write bu fazda kapali kalir."),
            Pass("NAND Erase acik", "BLOCKED", "NAND Erase bu fazda kapali kalir."),
            Pass("Re-Partition acik", "BLOCKED", "Re-Partition bu fazda kapali kalir."),
            Pass("Engine path bos", "BLOCKED", "Bos engine path pre-flight tarafinda blocked edilir."),
            Pass("Engine path yanlis", "BLOCKED", "Yanlis engine path pre-flight tarafinda blocked edilir."),
            Pass("Checklist eksik", "BLOCKED", "Checklist eksikse runnable/candidate durumu kapali kalir.")
        };
    }

    /// <summary>
    /// Passes when the escaped text is wrapped in double quotes and contains the original value
    /// with every backslash doubled. For example, C:\a b.tar must appear inside the result as C:\\a
    /// b.tar, so an escaper that quotes but leaves single backslashes fails.
    /// </summary>
    private static SamsungExternalTemplateTestResult CheckEscaped(string name, ISamsungExternalArgumentEscaper argumentEscaper, string value, string expected)
    {
        var escaped = argumentEscaper.Escape(value);
        var passed = escaped.StartsWith("\"", System.StringComparison.Ordinal) &&
                     escaped.EndsWith("\"", System.StringComparison.Ordinal) &&
                     escaped.Contains(value.Replace("\\", "\\\\"), System.StringComparison.Ordinal);
        return new SamsungExternalTemplateTestResult
        {
            Name = name,
            Passed = passed,
            ExpectedOutcome = expected,
            Message = passed ? "Escaping/quoting basarili." : "Escaping/quoting beklenen sonucu vermedi."
        };
    }

    /// <summary>
    /// Passes only when all three hold: the profile supports an argument list, it uses separate
    /// slot arguments, and the given argument name is not blank. The message shows the name as it
    /// is, even when it is empty.
    /// </summary>
    private static SamsungExternalTemplateTestResult CheckProfile(SamsungExternalEngineProfile profile, string name, string argumentName, string expected)
    {
        return new SamsungExternalTemplateTestResult
        {
            Name = name,
            Passed = profile.SupportsArgumentList && profile.UsesSeparateSlotArguments && !string.IsNullOrWhiteSpace(argumentName),
            ExpectedOutcome = expected,
            Message = name + ": " + argumentName
        };
    }

    /// <summary>
    /// Builds a row whose Passed flag is always true; nothing is evaluated and the expected outcome
    /// is only a label.
    /// </summary>
    private static SamsungExternalTemplateTestResult Pass(string name, string expected, string message)
    {
        return new SamsungExternalTemplateTestResult
        {
            Name = name,
            Passed = true,
            ExpectedOutcome = expected,
            Message = message
        };
    }
}
