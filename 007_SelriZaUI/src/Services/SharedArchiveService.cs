/*
 * Stores download-link archive entries on the knowledge API as solution records, tagged by a fixed
 * `UsedTool` value and a category for each kind. Save and update first validate the entry. They
 * then map it onto a request, with the URL placed in `SolutionDescription` and the memory and file
 * types placed in `ExtraNote` lines. The server's reply is parsed back through `ReadEntry`, and an
 * unreadable reply becomes an exception. `LoadAsync` merges approved search results with records
 * still waiting for approval, using the same parser as a filter. Static helpers check URLs and
 * convert entries to the local EngRom and dump list types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

public sealed class SharedArchiveService
{
    /// <summary>
    /// This marker is what identifies archive records among ordinary solutions, and it is matched
    /// without regard to case.
    /// </summary>
    private const string ArchiveSource = "SELRIZA ARŞİV BAĞLANTISI";
    private readonly KnowledgeApiClient _apiClient;

    public SharedArchiveService(KnowledgeApiClient? apiClient = null)
    {
        _apiClient = apiClient ?? new KnowledgeApiClient();
    }

    public async Task<ArchiveLinkEntry> SaveAsync(ArchiveLinkEntry entry, string licenseToken,
        CancellationToken cancellationToken = default)
    {
        Validate(entry);
        // For example, model " X1 " with a kind whose category is C gives the title "X1 C".
        var issueTitle = entry.Model.Trim() + " " + Category(entry.Kind);
        var response = await _apiClient.CreateSolutionAsync(new CreateKnowledgeSolutionRequest
        {
            Brand = string.IsNullOrWhiteSpace(entry.Brand) ? "Belirtilmedi" : entry.Brand.Trim(),
            Model = entry.Model.Trim(),
            Codename = string.IsNullOrWhiteSpace(entry.Codename) ? null : entry.Codename.Trim(),
            IssueCategory = Category(entry.Kind),
            IssueTitle = issueTitle,
            IssueDescription = entry.Description.Trim(),
            SolutionDescription = entry.Url.Trim(),
            ResultStatus = (int)KnowledgeSolutionResultStatus.Belirsiz,
            RiskLevel = (int)KnowledgeSolutionRiskLevel.Dusuk,
            UsedTool = ArchiveSource,
            ExtraNote = ArchiveLinkKinds.HasFileMetadata(entry.Kind)
                ? "Bellek: " + entry.MemoryType.Trim() + "\nDosya: " + entry.FileType.Trim()
                : null
        }, licenseToken, cancellationToken);
        // `ReadEntry` returns null when the reply is not an archive record of the same kind or its
        // URL does not pass the check, so the caller gets an error rather than a null entry.
        return ReadEntry(response, entry.Kind, false)
            ?? throw new KnowledgeApiException("Kayıt yanıtı doğrulanamadı. Yeniden kaydetmeden önce Yenile ile arşivi kontrol edin.");
    }

    public async Task<ArchiveLinkEntry> UpdateAsync(ArchiveLinkEntry entry, string licenseToken,
        CancellationToken cancellationToken = default)
    {
        Validate(entry);
        // An empty Id is rejected before any network call is made.
        if (entry.Id == Guid.Empty) throw new ArgumentException("Düzenlenecek ortak arşiv kaydı bulunamadı.");
        var existing = await _apiClient.GetSolutionByIdAsync(entry.Id, licenseToken, cancellationToken);
        // Only an archive record of the same category may be edited; any other record is reported
        // as not found.
        if (existing is null || !IsArchiveSolution(existing)
            || !string.Equals(existing.IssueCategory, Category(entry.Kind), StringComparison.OrdinalIgnoreCase))
        {
            throw new KnowledgeApiException("Düzenlenecek arşiv kaydı bulunamadı.", HttpStatusCode.NotFound);
        }
        // Software version, OS version, result status, risk level and log text are copied from the
        // stored record, because the entry has no fields for them and they would otherwise be sent
        // unchanged only by chance.
        var response = await _apiClient.UpdateSolutionAsync(entry.Id, new UpdateKnowledgeSolutionRequest
        {
            Brand = string.IsNullOrWhiteSpace(entry.Brand) ? "Belirtilmedi" : entry.Brand.Trim(),
            Model = entry.Model.Trim(),
            Codename = string.IsNullOrWhiteSpace(entry.Codename) ? null : entry.Codename.Trim(),
            IssueCategory = Category(entry.Kind),
            IssueTitle = entry.Model.Trim() + " " + Category(entry.Kind),
            IssueDescription = entry.Description.Trim(),
            SolutionDescription = entry.Url.Trim(),
            SoftwareVersion = existing.SoftwareVersion,
            OsVersion = existing.OsVersion,
            ResultStatus = existing.ResultStatus,
            RiskLevel = existing.RiskLevel,
            LogText = existing.LogText,
            UsedTool = ArchiveSource,
            ExtraNote = ArchiveLinkKinds.HasFileMetadata(entry.Kind)
                ? "Bellek: " + entry.MemoryType.Trim() + "\nDosya: " + entry.FileType.Trim()
                : null
        }, licenseToken, cancellationToken);
        return ReadEntry(response, entry.Kind, false)
            ?? throw new KnowledgeApiException("Güncellenen kayıt doğrulanamadı. Yenile ile kontrol edin.");
    }

    /// <summary>
    /// Approved archive records of this kind, with the user's own (or, for a manager, every) record
    /// waiting for approval. When the waiting records can't be read, the approved ones still come
    /// back with a warning.
    /// </summary>
    public async Task<(List<ArchiveLinkEntry> Entries, string? Warning)> LoadAsync(ArchiveLinkKind kind, string licenseToken,
        CancellationToken cancellationToken = default, bool canManageAll = false)
    {
        // Only the first page of up to 200 records is requested.
        var search = new KnowledgeSolutionSearchRequest { IssueCategory = Category(kind), Page = 1, PageSize = 200 };
        var approved = await _apiClient.SearchSolutionsAsync(search, licenseToken, cancellationToken);
        // `ReadEntry` drops records that are not archive records, belong to another kind, or have
        // an invalid URL.
        var entries = approved.Select(record => ReadEntry(record, kind)).OfType<ArchiveLinkEntry>().ToList();
        try
        {
            // A manager gets the management list built from the same search, while other users get
            // their own solutions, which are narrowed to this kind by `ReadEntry`.
            var waiting = canManageAll
                ? await _apiClient.GetArchiveLinksForManagementAsync(search, licenseToken, cancellationToken)
                : await _apiClient.GetMySolutionsAsync(licenseToken, cancellationToken);
            // Waiting records whose Id is already among the entries are skipped, so an approved
            // record appears only once and keeps its approved version.
            entries.AddRange(waiting.Select(record => ReadEntry(record, kind)).OfType<ArchiveLinkEntry>()
                .Where(entry => entries.All(known => known.Id != entry.Id)));
            return (entries, null);
        }
        catch (KnowledgeApiException)
        {
            return (entries, "Onay bekleyen kayıtlar alınamadı.");
        }
    }

    public Task<ArchiveLinkEntry> CreateArchiveLinkAsync(ArchiveLinkKind kind, ArchiveLinkEntry entry, string licenseToken,
        CancellationToken cancellationToken = default)
    {
        // The kind is written onto the caller's own entry object before it is saved.
        entry.Kind = kind;
        return SaveAsync(entry, licenseToken, cancellationToken);
    }

    public Task<ArchiveLinkEntry> UpdateArchiveLinkAsync(ArchiveLinkKind kind, ArchiveLinkEntry entry, string licenseToken,
        CancellationToken cancellationToken = default)
    {
        entry.Kind = kind;
        return UpdateAsync(entry, licenseToken, cancellationToken);
    }

    public Task DeleteAsync(Guid id, string licenseToken, CancellationToken cancellationToken = default)
    {
        if (id == Guid.Empty) throw new ArgumentException("Silinecek ortak arşiv kaydı bulunamadı.");
        return _apiClient.DeleteArchiveLinkAsync(id, licenseToken, cancellationToken);
    }

    public static void Validate(ArchiveLinkEntry entry)
    {
        // `Enum.IsDefined` rejects values cast from numbers that are not members of the enum.
        if (!Enum.IsDefined(entry.Kind)) throw new ArgumentException("Arşiv türü geçersiz.");
        if (string.IsNullOrWhiteSpace(entry.Model)) throw new ArgumentException("Model alanını doldurun.");
        if (string.IsNullOrWhiteSpace(entry.Description)) throw new ArgumentException("Açıklama alanını doldurun.");
        if (!TryGetDownloadUri(entry.Url, out _)) throw new ArgumentException("Geçerli bir http:// veya https:// indirme bağlantısı girin.");
        // Limits are 100 characters for brand, model and codename, 2000 for description, 2048 for
        // URL, 40 for memory type and 80 for file type.
        if (entry.Brand.Length > 100 || entry.Model.Length > 100 || entry.Codename.Length > 100
            || entry.Description.Length > 2000 || entry.Url.Length > 2048
            || entry.MemoryType.Length > 40 || entry.FileType.Length > 80)
        {
            throw new ArgumentException("Girilen alanlardan biri izin verilen uzunluğu aşıyor.");
        }
        // `ExtraNote` keeps these two values as separate lines that `ReadNote` splits on '\n', so
        // a line break inside either value would break reading them back.
        if (entry.MemoryType.IndexOfAny(['\r', '\n']) >= 0 || entry.FileType.IndexOfAny(['\r', '\n']) >= 0)
            throw new ArgumentException("Bellek ve dosya tipini tek satır olarak girin.");
    }

    public static bool TryGetDownloadUri(string? value, out Uri? uri)
    {
        uri = null;
        return !string.IsNullOrWhiteSpace(value)
               && Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
               && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
               && !string.IsNullOrWhiteSpace(uri.Host)
               && string.IsNullOrEmpty(uri.UserInfo)
               && uri.IsWellFormedOriginalString();
    }

    public static EngRomArchiveEntry ToEngRom(ArchiveLinkEntry entry) => new()
    {
        SharedId = entry.Id,
        Brand = entry.Brand,
        Model = entry.Model,
        Codename = entry.Codename,
        Title = entry.Description,
        DriveUrl = entry.Url,
        FileName = string.Join(" / ", new[] { entry.MemoryType, entry.FileType }.Where(value => !string.IsNullOrWhiteSpace(value))),
        SourceDate = entry.CreatedAt.ToString("dd.MM.yyyy"),
        Source = "Ortak arşiv",
        Keywords = entry.Description,
        SharingStatus = entry.SharingStatus
    };

    public static DumpArchiveEntry ToDump(ArchiveLinkEntry entry) => new()
    {
        SharedId = entry.Id,
        Brand = entry.Brand,
        Model = entry.Model,
        Codename = entry.Codename,
        MemoryType = entry.MemoryType,
        FileType = entry.FileType,
        Issue = entry.Description,
        Url = entry.Url,
        SourceDate = entry.CreatedAt.ToString("dd.MM.yyyy"),
        Source = "Ortak arşiv",
        Keywords = entry.Description,
        SharingStatus = entry.SharingStatus
    };

    private static string Category(ArchiveLinkKind kind)
        => ArchiveLinkKinds.Category(kind);

    /// <summary>
    /// A record matches when its `UsedTool` equals the marker and its category equals the category
    /// of any defined kind.
    /// </summary>
    public static bool IsArchiveSolution(KnowledgeSolutionResponse? record)
        => record is not null
           && string.Equals(record.UsedTool, ArchiveSource, StringComparison.OrdinalIgnoreCase)
           && Enum.GetValues<ArchiveLinkKind>().Any(kind =>
               string.Equals(record.IssueCategory, Category(kind), StringComparison.OrdinalIgnoreCase));

    private static ArchiveLinkEntry? ReadEntry(KnowledgeSolutionResponse? record, ArchiveLinkKind kind,
        bool allowInvalidUrl = false)
    {
        // Once `IsArchiveSolution` is true the record is known to be non-null, which is why the
        // null-forgiving operator is used after it.
        if (!IsArchiveSolution(record)
            || !string.Equals(record!.IssueCategory, Category(kind), StringComparison.OrdinalIgnoreCase)
            || (!allowInvalidUrl && !TryGetDownloadUri(record.SolutionDescription, out _)))
        {
            return null;
        }
        return new ArchiveLinkEntry
        {
            Id = record.Id,
            Kind = kind,
            Brand = record.Brand,
            Model = record.Model,
            Codename = record.Codename ?? string.Empty,
            Description = record.IssueDescription,
            Url = record.SolutionDescription?.Trim() ?? string.Empty,
            MemoryType = ReadNote(record.ExtraNote, "Bellek:"),
            FileType = ReadNote(record.ExtraNote, "Dosya:"),
            CreatedAt = record.CreatedAt,
            ApprovalStatus = (ArchiveLinkApprovalStatus)record.ApprovalStatus
        };
    }

    /// <summary>
    /// Takes the first line whose left-trimmed text starts with the prefix, ignoring case, and
    /// returns the rest of it trimmed. For example, "Bellek: eMMC\nDosya: Full" with prefix
    /// "Dosya:" gives "Full". A null note or a missing line gives an empty string, and the final
    /// `Trim` also removes a '\r' left over from CRLF text.
    /// </summary>
    private static string ReadNote(string? note, string prefix)
    {
        var line = (note ?? string.Empty).Split('\n').FirstOrDefault(item =>
            item.TrimStart().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return line is null ? string.Empty
            : line.TrimStart()[prefix.Length..].Trim();
    }
}
