using System.Net;
using System.Net.Sockets;
using System.Text;
using SelriZa.UI.Models.Knowledge;
using SelriZa.UI.Services;

namespace SelriZa.Tests;

public sealed class KnowledgeTests
{
    /// <summary>Answers each request path with the given status and body, on 127.0.0.1.</summary>
    private static (HttpListener Listener, string BaseUrl) Serve(Func<string, (int Status, string Body)> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var (status, body) = answer(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return (listener, baseUrl);
    }

    [Fact]
    public async Task ArchiveLoad_KeepsApprovedLinksOfItsKind_AndWarnsWhenWaitingOnesFail()
    {
        static string Record(string category, string tool) =>
            $$"""{"id":"{{Guid.NewGuid()}}","usedTool":"{{tool}}","issueCategory":"{{category}}","model":"Redmi 9","issueDescription":"eng","solutionDescription":"https://files.example/{{category.Length}}.zip"}""";
        const string ArchiveTool = "SELRIZA ARŞİV BAĞLANTISI";
        var (listener, baseUrl) = Serve(path => path.EndsWith("/search")
            ? (200, $"[{Record("ENG ROM Arşivi", ArchiveTool)},{Record("Dump Arşivi", ArchiveTool)},{Record("ENG ROM Arşivi", "")}]")
            : (500, ""));
        try
        {
            var service = new SharedArchiveService(new KnowledgeApiClient(() => new KnowledgeApiSettings { KnowledgeApiBaseUrl = baseUrl }));

            var (entries, warning) = await service.LoadAsync(ArchiveLinkKind.EngRom, "token");

            var entry = Assert.Single(entries);
            Assert.Equal("https://files.example/14.zip", entry.Url);
            Assert.Equal(ArchiveLinkKind.EngRom, entry.Kind);
            Assert.NotNull(warning);
            Assert.Equal("Model alanını doldurun.", ArchiveLinkEntryValidator.Validate(new ArchiveLinkEntry { Description = "x", Url = "https://files.example/a" }));
        }
        finally
        {
            listener.Stop();
        }
    }
}
