using SelriZa.PanicArchive;

namespace SelriZa.Tests;

public sealed class PanicArchiveTests
{
    [Fact]
    public async Task Outbox_QueuesPerSession_AndDrainsUntilASendFails()
    {
        var root = Directory.CreateTempSubdirectory("selriza-outbox-").FullName;
        var outbox = new PanicArchiveOutbox(root);
        var session = "session-" + Guid.NewGuid().ToString("N");
        await Assert.ThrowsAsync<InvalidOperationException>(() => outbox.EnqueueAsync(new PanicArchivePayload { ReportText = "panic" }, " "));
        await Assert.ThrowsAsync<InvalidDataException>(() => outbox.EnqueueAsync(new PanicArchivePayload { ReportText = "" }, session));

        var first = new PanicArchivePayload { ReportText = "panic-full: watchdog", DeviceModel = "iPhone12,1" };
        await outbox.EnqueueAsync(first, session);
        await outbox.EnqueueAsync(first, session);
        await outbox.EnqueueAsync(new PanicArchivePayload { ReportText = "panic-full: thermal" }, session);

        Assert.Equal(0, await outbox.FlushAsync("other-session", (_, _) => Task.FromResult(true)));
        Assert.Equal(0, await outbox.FlushAsync(session, (_, _) => Task.FromResult(false)));
        var received = new List<PanicArchivePayload>();
        Assert.Equal(2, await outbox.FlushAsync(session, (item, _) => { received.Add(item); return Task.FromResult(true); }));
        Assert.Contains(received, item => item.Id == first.Id && item.DeviceModel == "iPhone12,1");
        Assert.Equal(0, await outbox.FlushAsync(session, (_, _) => Task.FromResult(true)));
        Directory.Delete(root, true);
    }
}
