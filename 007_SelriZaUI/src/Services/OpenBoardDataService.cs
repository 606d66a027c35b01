using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

/// <summary>
/// The board reference data (OpenBoardData, ODbL licensed): the board catalogue (one board path per
/// line) and each board's data file. Every download is kept in a local cache, which answers when
/// the source cannot be reached.
/// </summary>
public sealed class OpenBoardDataService
{
    private static readonly HttpClient DefaultClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly HttpClient _httpClient;
    private readonly string _cacheFolder;

    public OpenBoardDataService(HttpClient? httpClient, string? cacheFolder)
    {
        _httpClient = httpClient ?? DefaultClient;
        _cacheFolder = cacheFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "OpenBoardData");
    }

    public static Uri SourceUri { get; } = new("https://openboarddata.org/");

    public static Uri DownloadUri(string boardPath) => new(SourceUri, "data/" + boardPath.TrimStart('/') + ".obdata");

    public sealed record CatalogResult(IReadOnlyList<OpenBoardDataBoard> Boards, bool FromCache, string? Warning);

    public sealed record BoardResult(OpenBoardDataDocument Document, bool FromCache, string? Warning);

    public async Task<CatalogResult> GetCatalogAsync(bool refresh, CancellationToken cancellationToken)
    {
        var (text, fromCache, warning) = await GetTextAsync(new Uri(SourceUri, "catalog.txt"), "catalog.txt", refresh, cancellationToken);
        var boards = text.Replace("\r", string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line => new OpenBoardDataBoard { BoardPath = line })
            .ToList();
        return new CatalogResult(boards, fromCache, warning);
    }

    public async Task<BoardResult> GetBoardAsync(string boardPath, bool refresh, CancellationToken cancellationToken)
    {
        var cacheName = boardPath.Replace('/', '_') + ".obdata";
        var (text, fromCache, warning) = await GetTextAsync(DownloadUri(boardPath), cacheName, refresh, cancellationToken);
        return new BoardResult(OpenBoardDataParser.ParseDocument(text, boardPath), fromCache, warning);
    }

    /// <summary>A cached copy is used unless a refresh is asked for; a failed download falls back to it.</summary>
    private async Task<(string Text, bool FromCache, string? Warning)> GetTextAsync(Uri uri, string cacheName, bool refresh, CancellationToken cancellationToken)
    {
        var cachePath = Path.Combine(_cacheFolder, cacheName);
        if (!refresh && File.Exists(cachePath))
            return (await File.ReadAllTextAsync(cachePath, cancellationToken), true, null);

        try
        {
            var text = await _httpClient.GetStringAsync(uri, cancellationToken);
            Directory.CreateDirectory(_cacheFolder);
            await File.WriteAllTextAsync(cachePath, text, cancellationToken);
            return (text, false, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            if (File.Exists(cachePath))
                return (await File.ReadAllTextAsync(cachePath, cancellationToken), true, "Kaynağa ulaşılamadı; önbellekteki kopya gösteriliyor.");
            throw new InvalidOperationException("Kart verisi kaynağına ulaşılamadı: " + ex.Message, ex);
        }
    }
}
