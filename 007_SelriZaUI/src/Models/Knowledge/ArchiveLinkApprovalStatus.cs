namespace SelriZa.UI.Models.Knowledge;

public enum ArchiveLinkApprovalStatus
{
    Approved
}
