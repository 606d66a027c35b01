/*
 * Chooses a panic-log parser for a file, checking the raw text for JSON-shaped IPS content before
 * falling back to the file extension. Parsers are tried in list order.
 */
using SelriZa.Apple.Interfaces;

namespace SelriZa.Apple.Services;

public class ApplePanicParserResolver
{
    private readonly List<IApplePanicParser> _parsers;

    public ApplePanicParserResolver()
    {
        // Order matters: the first parser that accepts the extension wins, and the last entry is
        // the fallback.
        _parsers = new List<IApplePanicParser>
        {
            new AppleIpsParser(),
            new AppleTextPanicParser()
        };
    }

    public IApplePanicParser Resolve(string filePath)
    {
        var extension = Path.GetExtension(filePath) ?? string.Empty;
        return _parsers.FirstOrDefault(x => x.CanParse(extension)) ?? _parsers.Last();
    }

    public IApplePanicParser Resolve(string filePath, string rawText)
    {
        var extension = Path.GetExtension(filePath) ?? string.Empty;

        // Content is checked first, so IPS JSON saved under any extension still reaches the IPS
        // parser.
        if (LooksLikeIpsContent(rawText))
        {
            return _parsers.OfType<AppleIpsParser>().First();
        }

        return Resolve(filePath);
    }

    private static bool LooksLikeIpsContent(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return false;
        }

        var trimmed = rawText.TrimStart();
        // After leading whitespace, the text must open with { or [ and also contain one of these
        // quoted keys, matched ignoring case.
        if (!trimmed.StartsWith("{", StringComparison.Ordinal) && !trimmed.StartsWith("[", StringComparison.Ordinal))
        {
            return false;
        }

        return trimmed.IndexOf("\"panicString\"", StringComparison.OrdinalIgnoreCase) >= 0
            || trimmed.IndexOf("\"bug_type\"", StringComparison.OrdinalIgnoreCase) >= 0
            || trimmed.IndexOf("\"incident_id\"", StringComparison.OrdinalIgnoreCase) >= 0
            || trimmed.IndexOf("\"timestamp\"", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
