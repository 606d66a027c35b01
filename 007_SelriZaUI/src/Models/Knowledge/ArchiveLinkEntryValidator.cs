using SelriZa.UI.Services;

namespace SelriZa.UI.Models.Knowledge;

/// <summary>The archive form's check before sending: the service's rules, as a message instead of an exception.</summary>
public static class ArchiveLinkEntryValidator
{
    public static string? Validate(ArchiveLinkEntry entry)
    {
        try
        {
            SharedArchiveService.Validate(entry);
            return null;
        }
        catch (ArgumentException exception)
        {
            return exception.Message;
        }
    }
}
