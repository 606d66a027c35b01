using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelriZa.Apple.Interfaces;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Reads an .ips panic report: a one-line JSON header (bug_type, timestamp, incident_id) followed
/// by a JSON body (panicString, product). Fields it cannot find stay null for the text parser.
/// </summary>
public class AppleIpsParser : IApplePanicParser
{
    public bool CanParse(string fileExtension)
    {
        return string.Equals(fileExtension?.Trim(), ".ips", StringComparison.OrdinalIgnoreCase);
    }

    public ApplePanicParseResult Parse(string fileName, string rawText)
    {
        var result = new ApplePanicParseResult { FileName = fileName ?? string.Empty, RawText = rawText ?? string.Empty };
        var text = result.RawText.Trim();
        var firstLineEnd = text.IndexOf('\n');
        var documents = new List<JsonElement>();
        foreach (var part in firstLineEnd > 0 ? new[] { text[..firstLineEnd], text[(firstLineEnd + 1)..] } : new[] { text })
        {
            if (TryParseObject(part, out var element))
                documents.Add(element);
        }

        // A report that is one JSON object has header and body keys in the same document.
        if (documents.Count == 0 && TryParseObject(text, out var whole))
            documents.Add(whole);

        result.PanicString = Find(documents, "panicString", "panic_string");
        result.ProductModel = Find(documents, "product", "modelCode");
        result.IncidentId = Find(documents, "incident_id", "incident");
        var bugType = Find(documents, "bug_type");
        result.PanicType = bugType is null ? null : "bug_type " + bugType;
        result.Timestamp = ParseTimestamp(Find(documents, "timestamp", "date"));
        // A report that is not JSON is still a panic text: it is read as text, not as an input error.
        return result;
    }

    private static bool TryParseObject(string json, out JsonElement element)
    {
        element = default;
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            element = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static string? Find(IEnumerable<JsonElement> documents, params string[] names)
    {
        foreach (var document in documents)
        foreach (var name in names)
        {
            if (document.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
            {
                var text = value.ToString().Trim();
                if (text.Length > 0)
                    return text;
            }
        }

        return null;
    }

    /// <summary>Accepts "2024-05-01 10:20:30.00 +0300" as .ips writes it, and any ISO form.</summary>
    private static DateTimeOffset? ParseTimestamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var withColon = Regex.Replace(value.Trim(), @"([+-]\d{2})(\d{2})$", "$1:$2");
        return DateTimeOffset.TryParse(withColon, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed) ? parsed : null;
    }
}
