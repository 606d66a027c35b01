namespace SelriZa.UI.Models.Knowledge;

public class ArchiveLinkEntry
{
    public ArchiveLinkApprovalStatus ApprovalStatus { get; set; }
    public string Brand { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
    public string Description { get; set; } = string.Empty;
    public string EntryId { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public Guid Id { get; set; }
    public ArchiveLinkKind Kind { get; set; }
    public string MemoryType { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string ModerationNote { get; set; } = string.Empty;
    public DateTime? ReviewedAtUtc { get; set; }
    public string ReviewedByAdminName { get; set; } = string.Empty;
    /// <summary>The approval state as the archive lists and status lines show it.</summary>
    public string SharingStatus => ApprovalStatus switch
    {
        ArchiveLinkApprovalStatus.Pending => "İncelemede",
        ArchiveLinkApprovalStatus.Approved => "Onaylandı",
        ArchiveLinkApprovalStatus.Rejected => "Reddedildi",
        ArchiveLinkApprovalStatus.NeedsCorrection => "Eksik / Hatalı Bilgi",
        ArchiveLinkApprovalStatus.Passive => "Pasif",
        _ => "Bilinmiyor"
    };
    public ArchiveLinkStatus Status { get; set; }
    public string SubmittedByName { get; set; } = string.Empty;
    public string SubmittedByUserId { get; set; } = string.Empty;
    public DateTime? UpdatedAtUtc { get; set; }
    public string Url { get; set; } = string.Empty;
}
