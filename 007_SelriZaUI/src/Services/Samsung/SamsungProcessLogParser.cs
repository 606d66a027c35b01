using System.Text.RegularExpressions;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Reads one output line of the external flash engine: a percentage ("45%") becomes the progress,
/// a known step name the stage, and FAIL/ERROR lines or stderr lines are errors.
/// </summary>
public class SamsungProcessLogParser : ISamsungProcessLogParser
{
    private static readonly Regex PercentRegex = new(@"(?<!\d)(?<value>\d{1,3})\s*%", RegexOptions.Compiled);

    private static readonly (string Marker, string Stage)[] Stages =
    [
        ("setup connection", "Connect"),
        ("initial", "Initialize"),
        ("pit", "PIT"),
        ("upload", "Upload"),
        ("download", "Upload"),
        ("close", "Close"),
        ("reboot", "Reboot"),
        ("complete", "Complete"),
        ("pass", "Complete"),
    ];

    public SamsungFlashProgressEvent ParseLine(string line, bool isStdErr)
    {
        var text = line ?? string.Empty;
        var match = PercentRegex.Match(text);
        var isError = isStdErr || text.Contains("FAIL", StringComparison.OrdinalIgnoreCase) || text.Contains("ERROR", StringComparison.OrdinalIgnoreCase);
        return new SamsungFlashProgressEvent
        {
            Stage = isError ? "Error" : Stages.FirstOrDefault(x => text.Contains(x.Marker, StringComparison.OrdinalIgnoreCase)).Stage ?? "Output",
            Message = text.Trim(),
            RawOutput = text,
            Percent = match.Success ? Math.Clamp(int.Parse(match.Groups["value"].Value), 0, 100) : 0,
            IsError = isError,
            IsStdErr = isStdErr,
            CreatedAt = DateTime.Now
        };
    }
}
