using System.Text.Json;

namespace SelriZa.UI.Services;

/// <summary>Reads a guide list shipped beside the program under Data (a JSON array).</summary>
internal static class GuideDataFile
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static async Task<List<T>> LoadAsync<T>(string fileName, CancellationToken cancellationToken)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Data", fileName);
        if (!File.Exists(path))
            return [];
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<T>>(stream, Options, cancellationToken) ?? [];
    }

    public static bool Matches(string? value, string? filter) => string.IsNullOrWhiteSpace(filter) || (value ?? string.Empty).Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);
}
