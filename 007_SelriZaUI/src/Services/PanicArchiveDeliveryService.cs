/*
 * Puts panic reports in a local outbox folder under the user's local application data and retries
 * sending them to the panel on a timer. There is a single instance, and its timer first runs
 * `FlushSafelyAsync` 15 seconds after creation and then every 2 minutes. `QueueSafelyAsync` builds
 * a payload and stores it with the current token, then starts a flush without waiting for it.
 * Neither method throws: results and failures are reported only as text through `StatusChanged`.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.Apple.Models;
using SelriZa.Apple.Services;
using SelriZa.PanicArchive;
using SelriZa.Security.Services;

namespace SelriZa.UI.Services;

/// <summary>Panic TXT çıktısını yerel kuyruğa alır ve panel erişimi sağlanınca yeniden gönderir.</summary>
public sealed class PanicArchiveDeliveryService
{
    /// <summary>
    /// The constructor is private, so this is the only instance and only one retry timer exists.
    /// </summary>
    public static PanicArchiveDeliveryService Instance { get; } = new();
    public event Action<string>? StatusChanged;
    private readonly PanicArchiveOutbox _outbox = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "PanicArchive", "queue"));
    private readonly KnowledgeApiClient _api = new();
    private readonly Timer _retry;
    private PanicArchiveDeliveryService()
    {
        // The returned task is discarded, which is safe because `FlushSafelyAsync` turns every
        // exception into a status message.
        _retry = new Timer(_ => _ = FlushSafelyAsync(), null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(2));
    }
    /// <summary>
    /// A saved user name that is not blank takes priority, trimmed. Otherwise the stored license
    /// token is used, which may be null.
    /// </summary>
    public static string? ResolveToken() =>
        string.IsNullOrWhiteSpace(CustomerSessionStore.PersistedUserName)
            ? new LicenseService().GetStoredLicenseToken()
            : CustomerSessionStore.PersistedUserName.Trim();
    /// <summary>
    /// The file name is cut to at most 260 characters, so a 300-character name keeps its first 260.
    /// When there is an input error, the summary reports that error instead of the analysis
    /// summary.
    /// </summary>
    public static PanicArchivePayload BuildPayload(ApplePanicParseResult result, string sourceType) => new()
    {
        ClientVersion = typeof(PanicArchiveDeliveryService).Assembly.GetName().Version?.ToString() ?? "",
        SourceType = sourceType,
        FileName = Path.GetFileName(result.FileName).Substring(0, Math.Min(Path.GetFileName(result.FileName).Length, 260)),
        DeviceModel = result.ProductModel ?? "",
        Category = result.Analysis?.Category ?? "Unknown",
        Summary = result.HasInputError
            ? "OCR başarısız; cihaz analizi yapılamadı. " + result.InputError
            : result.Analysis?.Summary ?? "",
        ReportText = new ApplePanicReportService().BuildTextExport(result)
    };
    public async Task QueueSafelyAsync(ApplePanicParseResult result, string sourceType)
    {
        try
        {
            var token = ResolveToken();
            var payload = BuildPayload(result, sourceType);
            await _outbox.EnqueueAsync(payload, token);
            StatusChanged?.Invoke(result.HasInputError
                ? "OCR başarısız; hata TXT kaydı panel gönderim kuyruğunda. Cihaz analizi yapılamadı."
                : "TXT raporu gönderim kuyruğunda.");
            // This flush is not awaited, so the caller gets control back as soon as the item has
            // been stored.
            _ = FlushSafelyAsync();
        }
        catch (Exception ex) { StatusChanged?.Invoke("TXT kaydı arşiv kuyruğuna alınamadı: " + ex.Message); }
    }
    public async Task FlushSafelyAsync()
    {
        try
        {
            var token = ResolveToken();
            int errorsSent = 0;
            // `errorsSent` counts items with the category "OCR Error" that the API accepted, so
            // the message can tell them apart from full device reports.
            var sent = await _outbox.FlushAsync(token, async (item, ct) =>
            {
                var ok = await _api.SubmitPanicArchiveAsync(item, token, ct);
                if (ok && item.Category == "OCR Error") errorsSent++;
                return ok;
            });
            // When nothing was sent, no message is raised, so quiet timer runs do not produce
            // noise.
            if (sent > 0)
                StatusChanged?.Invoke(errorsSent > 0
                    ? $"{sent} TXT kaydı lisans paneline gönderildi; {errorsSent} kayıt OCR hatasıdır, cihaz analizi yapılamadı."
                    : $"{sent} TXT raporu lisans paneline gönderildi.");
        }
        catch { StatusChanged?.Invoke("Panel erişimi bekleniyor; kayıtlı TXT raporları otomatik yeniden denenecek."); }
    }
}
