namespace SelriZa.UI.Models.Knowledge;

/// <summary>The server's approval states, by the numbers it sends (see FormatApprovalStatus).</summary>
public enum ArchiveLinkApprovalStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    NeedsCorrection = 3,
    Passive = 4
}
