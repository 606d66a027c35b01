using System.Security.Cryptography;

namespace SelriZa.UI.Updates;

/// <summary>
/// Downloads the update package named by the manifest into the user's Downloads\SelriZa Updates
/// folder and checks its SHA-256 when the manifest gives one. Installing stays manual.
/// </summary>
public class UpdateDownloadService
{
    private readonly HttpClient _httpClient;

    public UpdateDownloadService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public string DownloadFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SelriZa Updates");

    public async Task<UpdateDownloadResult> DownloadAsync(AppUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var url))
            return new UpdateDownloadResult { ErrorMessage = "Guncelleme paketi adresi gecersiz." };

        var fileName = Path.GetFileName(url.LocalPath);
        var target = Path.Combine(DownloadFolder, string.IsNullOrWhiteSpace(fileName) ? $"SelriZa-{manifest.Version}.zip" : fileName);
        try
        {
            Directory.CreateDirectory(DownloadFolder);
            await using (var source = await _httpClient.GetStreamAsync(url, cancellationToken))
            await using (var file = File.Create(target))
                await source.CopyToAsync(file, cancellationToken);

            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                await using var check = File.OpenRead(target);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(check, cancellationToken));
                if (!hash.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    check.Close();
                    File.Delete(target);
                    return new UpdateDownloadResult { ErrorMessage = "Indirilen paketin SHA-256 degeri manifest ile eslesmiyor." };
                }
            }

            return new UpdateDownloadResult { Success = true, FilePath = target };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new UpdateDownloadResult { ErrorMessage = "Guncelleme paketi indirilemedi: " + ex.Message };
        }
    }
}
