namespace SelriZa.UI.Models.Knowledge;

/// <summary>A technician's verdict on one panic analysis, as the Android fault feedback sends its own.</summary>
public class CreatePanicAnalysisFeedbackRequest
{
    public string SourceType { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string PartCandidates { get; set; } = string.Empty;
    public string FeedbackResult { get; set; } = string.Empty;
    public string CorrectPart { get; set; } = string.Empty;
    public string UserNote { get; set; } = string.Empty;
}
