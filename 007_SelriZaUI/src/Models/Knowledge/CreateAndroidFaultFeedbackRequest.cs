namespace SelriZa.UI.Models.Knowledge;

public class CreateAndroidFaultFeedbackRequest
{
    public string SourceType { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public string Chipset { get; set; } = string.Empty;
    public string Symptom { get; set; } = string.Empty;
    public string MeasurementType { get; set; } = string.Empty;
    public string CurrentBehavior { get; set; } = string.Empty;
    public string PcMode { get; set; } = string.Empty;
    public string HeatArea { get; set; } = string.Empty;
    public string ModelProfile { get; set; } = string.Empty;
    public string PossibleAreas { get; set; } = string.Empty;
    public string CheckOrder { get; set; } = string.Empty;
    public string SoftwareHardwareSeparation { get; set; } = string.Empty;
    public string Warnings { get; set; } = string.Empty;
    public string BoardviewKeywords { get; set; } = string.Empty;
    public string ServiceNote { get; set; } = string.Empty;
    public string MediaEvidence { get; set; } = string.Empty;
    public string FeedbackResult { get; set; } = string.Empty;
    public string CorrectFaultArea { get; set; } = string.Empty;
    public string CorrectPart { get; set; } = string.Empty;
    public string UserNote { get; set; } = string.Empty;
}
