/*
 * Carries one progress update from a flash run: stage, message, raw output line, percent, current
 * command and whether it is an error or came from stderr.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashProgressEvent
{
    public string Stage { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string RawOutput { get; set; } = string.Empty;
    public int Percent { get; set; }
    public SamsungFlashCommand? CurrentCommand { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public bool IsError { get; set; }
    public bool IsStdErr { get; set; }
}
