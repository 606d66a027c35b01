using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;
using SelriZa.UI.Services.Imei;
using SelriZa.UI.Tools;

namespace SelriZa.Tests;

public sealed class BoardAndImeiTests
{
    [Fact]
    public async Task BoardData_IsImportedListedAndCompared_FromCacheWhenOffline()
    {
        var cache = Directory.CreateTempSubdirectory("selriza-obd-").FullName;
        File.WriteAllText(Path.Combine(cache, "catalog.txt"), "# boards\nsamsung/sm-a525f\n");
        File.WriteAllText(Path.Combine(cache, "samsung_sm-a525f.obdata"), string.Join('\n',
            "Board: SM-A525F main",
            "VDD_MAIN D 0.380 battery-removed # from a good board",
            "VBUS V 5.0",
            "PP1V8 R 1.2k",
            "PP1V8 R 2.2k",
            "not a reading"));
        // Without a refresh the service reads its cache and never asks the site.
        var service = new OpenBoardDataService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9") }, cache);
        Assert.Equal("samsung/sm-a525f", Assert.Single((await service.GetCatalogAsync(false, CancellationToken.None)).Boards).BoardPath);
        var board = (await service.GetBoardAsync("samsung/sm-a525f", false, CancellationToken.None)).Document;
        Assert.Equal("SM-A525F main", board.Name);
        Assert.Equal(4, board.Readings.Count);
        Assert.Equal(1, board.SkippedLines);

        var diode = board.Readings[0];
        Assert.False(BoardMeasurementComparer.Compare(diode, "385 mV", 5m, 0.01m).OutsideTolerance);
        Assert.Equal("Referanstan düşük", BoardMeasurementComparer.Compare(diode, "0.120", 5m, 0.01m).Status);
        Assert.Equal("Çelişkili referans", BoardMeasurementComparer.Compare(board.Readings[2], "1.2k", 5m, 0m).Status);
        Assert.Equal("Geçersiz ölçüm", BoardMeasurementComparer.Compare(board.Readings[1], "abc", 5m, 0m).Status);
    }

    [Fact]
    public async Task ImeiHistory_IsSavedAndReadBack_AndAMalformedImeiIsRefused()
    {
        var store = new ImeiQueryHistoryStore(Path.Combine(Directory.CreateTempSubdirectory("selriza-imei-").FullName, "imeis.txt"));
        await store.AppendAsync(new ImeiQueryResult("356938035643809", "Kayıtlı", "BTK", "19.12.2026", "Samsung A52"));
        var entry = Assert.Single(await store.ReadAsync());
        Assert.Equal(("356938035643809", "Kayıtlı", "Samsung A52"), (entry.Imei, entry.Status, entry.BrandModel));
        await Assert.ThrowsAsync<ArgumentException>(() => store.AppendAsync(new ImeiQueryResult("35693803564380", "Kayıtlı", "BTK", "", "")));
    }
}
