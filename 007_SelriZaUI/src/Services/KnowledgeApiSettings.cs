using System.Text.Json;

namespace SelriZa.UI.Services;

/// <summary>
/// Where the knowledge center API lives. Read from knowledge-api.json beside the program
/// ({"KnowledgeApiBaseUrl": "http://..."}); without the file the client uses its built-in address.
/// </summary>
public sealed class KnowledgeApiSettings
{
    public const string FileName = "knowledge-api.json";

    public string? KnowledgeApiBaseUrl { get; set; }

    public static KnowledgeApiSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<KnowledgeApiSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new KnowledgeApiSettings()
                : new KnowledgeApiSettings();
        }
        catch (JsonException)
        {
            return new KnowledgeApiSettings();
        }
    }
}
