using System.Security.Cryptography;
using SelriZa.UI.Updates;

namespace SelriZa.Tests;

/// <summary>The update check and download, with update.json pointing at files the firmware stand-in serves.</summary>
public sealed class UpdateTests
{
    [Fact]
    public async Task NewerManifestOffersAnUpdate_ThePackageIsDownloaded_AndAWrongHashIsRefused()
    {
        var folder = Directory.CreateTempSubdirectory("selriza-update-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "files"));
        File.WriteAllText(Path.Combine(folder, "entries.json"), "[]");
        var package = new byte[4096];
        File.WriteAllBytes(Path.Combine(folder, "files", "SelriZa-99.0.0.zip"), package);
        using var server = new StubServer("firmware-search", folder);
        File.WriteAllText(Path.Combine(folder, "files", "manifest.json"),
            $$"""{"Version": "99.0.0", "Notes": "Yeni surum", "DownloadUrl": "{{server.BaseUrl}}/files/SelriZa-99.0.0.zip", "Sha256": "{{Convert.ToHexString(SHA256.HashData(package))}}"}""");
        var settings = Path.Combine(AppContext.BaseDirectory, UpdateCheckService.SettingsFileName);
        File.WriteAllText(settings, $$"""{"ManifestUrl": "{{server.BaseUrl}}/files/manifest.json"}""");
        try
        {
            var check = await new UpdateCheckService().CheckForUpdatesAsync();
            Assert.True(check.Success && check.IsUpdateAvailable, check.ErrorMessage);

            var downloads = new UpdateDownloadService { DownloadFolder = Path.Combine(folder, "downloads") };
            var downloaded = await downloads.DownloadAsync(check.Manifest!);
            Assert.True(downloaded.Success, downloaded.ErrorMessage);
            Assert.Equal(4096, new FileInfo(downloaded.FilePath).Length);

            check.Manifest!.Sha256 = new string('0', 64);
            var refused = await downloads.DownloadAsync(check.Manifest);
            Assert.False(refused.Success);
            Assert.False(File.Exists(downloaded.FilePath));
        }
        finally
        {
            File.Delete(settings);
        }
    }
}
