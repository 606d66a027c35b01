using System.Diagnostics;
using SelriZa.PanicArchive;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.Tests;

/// <summary>Starts a python stand-in from stubs/ on a free local port and stops it when disposed.</summary>
internal sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer(string name, params string[] args)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AdbStub.RepoRoot, "stubs", name));
        start.ArgumentList.Add("0");
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        BaseUrl = $"http://127.0.0.1:{_process.StandardOutput.ReadLine()!.Split(' ')[1]}";
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

public sealed class KnowledgeTests
{
    private const string Token = "test-licence-token";

    private static KnowledgeApiClient Client(string baseUrl) => new(() => new KnowledgeApiSettings { KnowledgeApiBaseUrl = baseUrl });

    [Fact]
    public async Task Solutions_SearchCreateEditImagesFeedback_AndAnUntitledOneIsRefused()
    {
        var seed = Path.GetTempFileName();
        File.WriteAllText(seed, """[{"brand":"Xiaomi","model":"Redmi Note 8","issueCategory":"Şarj","issueTitle":"Şarj almıyor","solutionDescription":"Soket değişti"}]""");
        using var server = new StubServer("knowledge-server", seed);
        var client = Client(server.BaseUrl);

        Assert.True((await client.CheckHealthAsync(Token)).Success);
        var found = Assert.Single(await client.SearchSolutionsAsync(new KnowledgeSolutionSearchRequest { Brand = "xiaomi", Keyword = "soket" }, Token));
        var rated = await client.SubmitSolutionFeedbackAsync(found.Id, new KnowledgeSolutionFeedbackRequest { Result = (int)KnowledgeFeedbackResult.Solved }, Token);
        Assert.Equal(1, rated.SolvedFeedbackCount);
        Assert.Equal(100, rated.SuccessRate);

        // The form's choices as its options carry them; the window shows 1 as "Kısmen Çözüldü" and 2 as "Yüksek".
        var created = await client.CreateSolutionAsync(new CreateKnowledgeSolutionRequest { Brand = "Samsung", Model = "A52", IssueTitle = "Görüntü yok", SolutionDescription = "Flex",
            ResultStatus = (int)KnowledgeSolutionResultStatus.PartiallySolved, RiskLevel = (int)KnowledgeIssueRiskLevel.High }, Token);
        Assert.Equal(0, created.ApprovalStatus);
        var readBack = (await client.GetSolutionByIdAsync(created.Id, Token))!;
        Assert.Equal((1, 2), (readBack.ResultStatus, readBack.RiskLevel));
        var image = Path.Combine(Path.GetTempPath(), "selriza-board.jpg");
        File.WriteAllBytes(image, [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3]);
        Assert.False((await client.CheckSolutionImagesAsync("Samsung", "A52", [image], Token)).IsDuplicate);
        var withImage = await client.UploadSolutionImagesAsync(created.Id, [image], Token);
        using (var http = new HttpClient())
        using (var get = new HttpRequestMessage(HttpMethod.Get, Assert.Single(withImage.Images).ContentUrl))
        {
            get.Headers.Authorization = new("Bearer", Token);
            Assert.Equal(File.ReadAllBytes(image), await (await http.SendAsync(get)).Content.ReadAsByteArrayAsync());
        }
        var duplicate = await client.CheckSolutionImagesAsync("Samsung", "A52", [image], Token);
        Assert.True(duplicate.IsDuplicate);
        Assert.Contains("selriza-board.jpg", duplicate.Message);
        var edited = await client.UpdateSolutionAsync(created.Id, new UpdateKnowledgeSolutionRequest { Brand = "Samsung", Model = "A52", IssueTitle = "Görüntü yok", SolutionDescription = "LCD flex soketi" }, Token);
        Assert.Equal("LCD flex soketi", edited.SolutionDescription);
        Assert.Contains(await client.GetMySolutionsAsync(Token), s => s.Id == created.Id);
        Assert.Empty(await client.GetMySolutionsAsync("another-technician"));

        await Assert.ThrowsAsync<KnowledgeApiException>(() => client.CreateSolutionAsync(new CreateKnowledgeSolutionRequest { Brand = "Samsung", Model = "A52" }, Token));
        var unauthorized = await Assert.ThrowsAsync<KnowledgeApiException>(() => client.GetMySolutionsAsync(""));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, unauthorized.StatusCode);
    }

    [Fact]
    public async Task ArchiveLinks_RoundTrip_ConfigsTravel_AndThePanicOutboxIsDelivered()
    {
        using var server = new StubServer("knowledge-server");
        var client = Client(server.BaseUrl);
        var archive = new SharedArchiveService(client);

        Assert.Equal("Model alanını doldurun.", ArchiveLinkEntryValidator.Validate(new ArchiveLinkEntry { Description = "x", Url = "https://files.example/a" }));
        var saved = await archive.CreateArchiveLinkAsync(ArchiveLinkKind.EngRom, new ArchiveLinkEntry { Brand = "Xiaomi", Model = "Redmi 9", Description = "eng", Url = "https://files.example/eng.zip" }, Token);
        Assert.Equal(ArchiveLinkApprovalStatus.Pending, saved.ApprovalStatus);
        Assert.Equal("İncelemede", saved.SharingStatus);
        var (entries, warning) = await archive.LoadAsync(ArchiveLinkKind.EngRom, Token);
        Assert.Null(warning);
        Assert.Equal(saved.Id, Assert.Single(entries).Id);
        Assert.Empty((await archive.LoadAsync(ArchiveLinkKind.Dump, Token)).Entries);
        saved.Url = "https://files.example/eng-v2.zip";
        Assert.Equal(saved.Url, (await archive.UpdateArchiveLinkAsync(ArchiveLinkKind.EngRom, saved, Token)).Url);
        await archive.DeleteAsync(saved.Id, Token);
        Assert.Empty((await archive.LoadAsync(ArchiveLinkKind.EngRom, Token)).Entries);

        var folder = Directory.CreateTempSubdirectory("selriza-knowledge-").FullName;
        var config = Path.Combine(folder, "ufs.cfg");
        File.WriteAllText(config, "UFS 3.1 KM8V");
        var uploaded = await client.UploadConfigAsync("UFS", "Samsung", "A52", null, "3.1", "UFS Tool", null, config, Token);
        var listed = Assert.Single(await client.SearchConfigsAsync("UFS", "samsung", null, null, null, null, Token));
        Assert.Equal(("UFS", "A52", "UFS Tool"), (listed.StorageType, listed.Model, listed.SourceTool));
        Assert.Single(await client.SearchConfigsAsync(null, null, null, null, null, "ufs tool", Token));
        Assert.Empty(await client.SearchConfigsAsync(null, null, null, null, null, "emmc", Token));
        await client.DownloadConfigAsync(uploaded.Id, Path.Combine(folder, "back.cfg"), Token);
        Assert.Equal("UFS 3.1 KM8V", File.ReadAllText(Path.Combine(folder, "back.cfg")));

        await Assert.ThrowsAsync<KnowledgeApiException>(() => client.SubmitPanicAnalysisFeedbackAsync(new CreatePanicAnalysisFeedbackRequest(), Token));
        await client.SubmitPanicAnalysisFeedbackAsync(new CreatePanicAnalysisFeedbackRequest { Summary = "Sensor panic", FeedbackResult = "Correct" }, Token);
        Assert.False(await client.SubmitPanicArchiveAsync(new PanicArchivePayload(), Token, CancellationToken.None));
        var outbox = new PanicArchiveOutbox(Path.Combine(folder, "queue"));
        await outbox.EnqueueAsync(new PanicArchivePayload { ReportText = "panic report", Category = "Sensor" }, Token);
        Assert.Equal(1, await outbox.FlushAsync(Token, (item, ct) => client.SubmitPanicArchiveAsync(item, Token, ct)));
        Assert.Equal(0, await outbox.FlushAsync(Token, (item, ct) => client.SubmitPanicArchiveAsync(item, Token, ct)));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ServerDown_IsReportedAndNothingLeavesTheOutbox()
    {
        // Port 1 on this machine has no listener, so every call is refused at once.
        var client = Client("http://127.0.0.1:1");

        var down = await Assert.ThrowsAsync<KnowledgeApiException>(() => client.SearchSolutionsAsync(new KnowledgeSolutionSearchRequest(), Token));
        Assert.Equal("Akıllı Çözüm Merkezi sunucusuna ulaşılamadı.", down.Message);
        var outbox = new PanicArchiveOutbox(Directory.CreateTempSubdirectory("selriza-outbox-").FullName);
        await outbox.EnqueueAsync(new PanicArchivePayload { ReportText = "panic report" }, Token);
        await Assert.ThrowsAsync<HttpRequestException>(() => outbox.FlushAsync(Token, (item, ct) => client.SubmitPanicArchiveAsync(item, Token, ct)));
    }
}
