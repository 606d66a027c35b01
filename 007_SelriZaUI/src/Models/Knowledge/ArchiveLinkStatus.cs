namespace SelriZa.UI.Models.Knowledge;

public enum ArchiveLinkStatus
{
    Pending
}
