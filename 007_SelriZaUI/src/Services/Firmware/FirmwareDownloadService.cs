using SelriZa.Core.Models;

namespace SelriZa.UI.Services.Firmware;

/// <summary>
/// Downloads a firmware file into its archive folder with progress: the link is checked first
/// (Validating), then streamed into a .part file (Started, Downloading) that is renamed when
/// complete (Completed). A cancelled or failed download leaves no partial file.
/// </summary>
public class FirmwareDownloadService
{
    private static readonly HttpClient HttpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    public FirmwareDownloadHistoryItem CreateHistoryItem(FirmwareSearchResult result, string downloadDirectory) => new()
    {
        Brand = result.Brand,
        Model = result.Model,
        Version = result.Version,
        Region = result.Region,
        SourceName = result.SourceName,
        FileName = result.FileName,
        DownloadUrl = result.DownloadUrl,
        DownloadDirectory = downloadDirectory
    };

    public async Task<string> DownloadAsync(string url, string downloadDirectory, string fileName, IProgress<FirmwareDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        var target = Path.Combine(downloadDirectory, Path.GetFileName(fileName));
        var partial = target + ".part";
        progress?.Report(new FirmwareDownloadProgress { Phase = "Validating", FilePath = target });
        using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        progress?.Report(new FirmwareDownloadProgress { Phase = "Started", TotalBytes = total, FilePath = target });
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var file = File.Create(partial))
            {
                var buffer = new byte[1024 * 1024];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    progress?.Report(new FirmwareDownloadProgress { Phase = "Downloading", BytesReceived = received, TotalBytes = total, FilePath = target });
                }
            }

            File.Move(partial, target, overwrite: true);
            progress?.Report(new FirmwareDownloadProgress { Phase = "Completed", BytesReceived = new FileInfo(target).Length, TotalBytes = total, FilePath = target });
            return target;
        }
        catch
        {
            File.Delete(partial);
            throw;
        }
    }
}
