using System.Text.Json;
using SelriZa.UI.Services.Firmware;

namespace SelriZa.Tests;

/// <summary>Firmware search and download through stubs/firmware-search, which firmware-sources.json points the providers at.</summary>
public sealed class FirmwareTests
{
    [Fact]
    public async Task ProvidersSearchTheStandIn_ADownloadReportsProgress_AndHistoryIsKeptAndCleared()
    {
        var folder = Directory.CreateTempSubdirectory("selriza-firmware-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "files"));
        File.WriteAllBytes(Path.Combine(folder, "files", "spark10.zip"), new byte[300_000]);
        File.WriteAllText(Path.Combine(folder, "entries.json"), JsonSerializer.Serialize(new[]
        {
            new { url = "https://samfw.com/firmware/SM-A525F/TUR/A525FXXU4CVJB", title = "SM-A525F TUR A525FXXU4CVJB Android 12", description = "Galaxy A52 firmware", pageAge = "2026-10-01" },
            new { url = "https://tecnofirmware.com/tecno-spark-10-ki5q", title = "Tecno Spark 10 KI5q Firmware Download", description = "Stock ROM Android 13", pageAge = "" },
            new { url = "https://firmware.repairtofix.com/infinix-hot-10-x682b", title = "Infinix Hot 10 X682B Stock Rom", description = "Android 10", pageAge = "" }
        }));
        File.WriteAllText(Path.Combine(folder, "xiaomi.json"), """
            [{"codename": "ginkgo", "name": "Redmi Note 8", "roms": [{"type": "fastboot", "channel": "Stable", "region": "Global", "version": "V12.5.2.0.RCOMIXM", "android": "11.0", "size": "2.6 GB", "date": "2021-09-01", "id": 1234}]}]
            """);
        var settings = Path.Combine(AppContext.BaseDirectory, FirmwareSourceSettings.FileName);
        using var server = new StubServer("firmware-search", folder);
        File.WriteAllText(settings, $$"""{"SearchBaseUrl": "{{server.BaseUrl}}/search", "MiFirmBaseUrl": "{{server.BaseUrl}}", "MiuiRomBaseUrl": "{{server.BaseUrl}}"}""");
        try
        {
            var samsung = Assert.Single(await new SamsungFirmwareSourceProvider().SearchAsync("Samsung", "SM-A525F", CancellationToken.None));
            Assert.Equal(("SM-A525F", "TUR"), (samsung.Model, samsung.Region));
            var tecno = Assert.Single(await new TecnoFirmwareSourceProvider().SearchAsync("Tecno", "Spark 10", CancellationToken.None));
            Assert.Equal("KI5Q", tecno.Codename);
            Assert.Equal("Infinix", Assert.Single(await new InfinixFirmwareSourceProvider().SearchAsync("Infinix", "Hot 10", CancellationToken.None)).Brand);
            Assert.Empty(await new OppoFirmwareSourceProvider().SearchAsync("Oppo", "Find X9", CancellationToken.None));
            var xiaomi = Assert.Single(await new XiaomiFirmwareSourceProvider().SearchAsync("Xiaomi", "Redmi Note 8", CancellationToken.None));
            Assert.Equal(("ginkgo", "Global", "Fastboot ROM", "https://mifirm.net/download/1234"), (xiaomi.Codename, xiaomi.Region, xiaomi.RomType, xiaomi.MetadataUrl));
        }
        finally
        {
            File.Delete(settings);
        }

        var downloads = Directory.CreateDirectory(Path.Combine(folder, "downloads")).FullName;
        var phases = new Phases();
        var path = await new FirmwareDownloadService().DownloadAsync($"{server.BaseUrl}/files/spark10.zip", downloads, "spark10.zip", phases, CancellationToken.None);
        Assert.Equal(300_000, new FileInfo(path).Length);
        Assert.Contains("Downloading", phases.Seen);
        await Assert.ThrowsAnyAsync<Exception>(() => new FirmwareDownloadService().DownloadAsync($"{server.BaseUrl}/files/missing.zip", downloads, "missing.zip", null, CancellationToken.None));

        var history = new FirmwareDownloadHistoryService { HistoryPath = Path.Combine(folder, "history.json") };
        history.Save([new FirmwareDownloadHistoryItem { FileName = "spark10.zip", FilePath = path }]);
        Assert.Equal("spark10.zip", Assert.Single(history.Load()).FileName);
        history.Clear();
        Assert.Empty(history.Load());
        Directory.Delete(folder, true);
    }

    private sealed class Phases : IProgress<FirmwareDownloadProgress>
    {
        public List<string> Seen { get; } = [];

        public void Report(FirmwareDownloadProgress value) => Seen.Add(value.Phase);
    }
}
