using SelriZa.Compatibility;

namespace SelriZa.Tests;

public sealed class CompatibilityTests
{
    [Fact]
    public void CsvImport_IsStoredAndReadBack()
    {
        var dir = Directory.CreateTempSubdirectory("selriza-catalog-").FullName;
        var csv = Path.Combine(dir, "parts.csv");
        File.WriteAllText(csv,
            "Tür;Başlık;Marka;Uyumlu Modeller;Koşullar;Kaynak Adı;Kaynak Tarihi\n" +
            "Cam;A52 kırılmaz cam;Samsung;Galaxy A52 | Galaxy A52s;Kamera deliği aynı;Tedarikçi;2026-01-05\n" +
            "LCD;A52 ekran;Samsung;Galaxy A52;Çerçeveli;Tedarikçi;2026-01-05\n" +
            "Kapak;Arka kapak;Samsung;Galaxy A52;-;Tedarikçi;2026-01-05\n");
        var store = new CatalogStore(Path.Combine(dir, "catalog.db"));

        var table = Assert.Single(CatalogImport.Read(csv));
        var preview = CatalogImport.Preview(table, CatalogImport.AutoMap(table), new Dictionary<string, string>(), store.Read());
        Assert.Equal(2, preview.Added);
        Assert.Equal("Satır 4: Tür Cam veya LCD olmalı.", Assert.Single(preview.Errors));
        store.Merge(preview.Entries, preview.BaseRevision);

        var catalog = store.Read();
        Assert.Equal(1, catalog.Revision);
        Assert.Equal(new[] { PartKind.Lcd, PartKind.Glass }, catalog.Entries.OrderBy(e => e.Title).Select(e => e.Kind));
        Assert.Equal(new[] { "Galaxy A52", "Galaxy A52s" }, catalog.Entries.Single(e => e.Kind == PartKind.Glass).Models);
        Assert.Throws<InvalidOperationException>(() => store.Merge(preview.Entries, preview.BaseRevision));
        Assert.Equal(2, CatalogImport.Preview(table, CatalogImport.AutoMap(table), new Dictionary<string, string>(), catalog).Unchanged);

        // The window's lookup: the shipped catalog has no A52 entry, the imported one answers by model.
        Assert.Empty(CatalogCodec.Search(CatalogCodec.Bundled().Entries, PartKind.Glass, "a52"));
        Assert.Equal("A52 kırılmaz cam", Assert.Single(CatalogCodec.Search(catalog.Entries, PartKind.Glass, "galaxy a52s")).Title);
        Assert.Null(CatalogUpdate.UpdateUrl(Path.Combine(AdbStub.RepoRoot, "007_SelriZaUI", "Config", "CompatibilitySettings.json")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Store_OpensAsTheWindowOpensIt_AndLooksUpAModel()
    {
        var dir = Directory.CreateTempSubdirectory("selriza-catalog-").FullName;
        var store = new CatalogStore(Path.Combine(dir, "catalog-v1.db"));

        // As the window opens: the built-in catalog, then the shipped local copy of the same revision.
        Assert.True(store.ApplyPackage(CatalogCodec.Bundled()));
        Assert.False(store.ApplyPackage(CatalogUpdate.ReadFile(Path.Combine(AppContext.BaseDirectory, "Data", "compatibility-catalog.json"))));
        var catalog = store.Read();

        Assert.Equal(["iPhone 12", "iPhone 12 Pro"], Assert.Single(CatalogCodec.Search(catalog.Entries, PartKind.Glass, "iphone 12 pro")).Models);
        Assert.Empty(CatalogCodec.Search(catalog.Entries, PartKind.Lcd, "iphone 12"));
        Directory.Delete(dir, true);
    }
}
