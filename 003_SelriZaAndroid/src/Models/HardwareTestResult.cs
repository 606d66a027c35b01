/*
 * Plain data classes that carry a hardware test from log transfer through parsing to the final
 * report and its history index. The transfer session, attempts, telemetry and validation record
 * how a log was read from the device. Log entries, findings, recommendations and counts make up a
 * HardwareTestReport. Settings, the AI request and result, and history items wrap that report for
 * output and storage. These classes only hold state: strings default to empty, and collections
 * start as empty lists or dictionaries, so only members declared nullable can be null on a fresh
 * instance.
 */
namespace SelriZa.Android.Models;

/// <summary>
/// The list starts empty, so a catalog with nothing loaded has zero items rather than null.
/// </summary>
public sealed class HardwareFaultKnowledgeCatalog
{
    public List<HardwareFaultKnowledgeItem> Items { get; set; } = new();
}

public sealed class HardwareTestAiReportRequest
{
    /// <summary>
    /// A new request already holds an empty report, so Report is non-null unless it is explicitly
    /// set to null, and the provider defaults to the offline template.
    /// </summary>
    public HardwareTestReport Report { get; set; } = new();
    public HardwareTestAiProviderType ProviderType { get; set; } = HardwareTestAiProviderType.OfflineTemplate;
}

public sealed class HardwareTestAiReportResult
{
    public HardwareTestAiProviderType ProviderType { get; set; } = HardwareTestAiProviderType.OfflineTemplate;
    public bool UsedExternalAi { get; set; }
    public string ExecutiveSummary { get; set; } = string.Empty;
    public string TechnicianReportText { get; set; } = string.Empty;
    public string CustomerReportText { get; set; } = string.Empty;
    public List<string> KeyFindings { get; set; } = new();
    public List<string> KeyRecommendations { get; set; } = new();
}

public sealed class HardwareTestRiskScore
{
    /// <summary>
    /// No range is enforced here; the score is whatever the producer assigns, starting at zero.
    /// </summary>
    public int OverallHealthScore { get; set; }
    public HardwareTestDeliveryRisk DeliveryRisk { get; set; } = HardwareTestDeliveryRisk.Low;
    public string RiskReasonSummary { get; set; } = string.Empty;
}

public sealed class HardwareTestReportSettings
{
    public string CompanyName { get; set; } = "SelriZa";
    public string TechnicianName { get; set; } = string.Empty;
    public string ServicePhone { get; set; } = string.Empty;
    public string ServiceAddress { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    /// <summary>
    /// The default footer is Turkish text stating that the report is produced from log analysis and
    /// supports service evaluation rather than giving a definite diagnosis.
    /// </summary>
    public string FooterNote { get; set; } = "Bu rapor log analizine göre üretilmiştir; kesin teşhis yerine servis değerlendirme desteği sunar.";
    /// <summary>
    /// The signature, raw log hash and transfer summary switches all default to true, so a fresh
    /// settings object includes every optional section.
    /// </summary>
    public bool ShowCustomerSignature { get; set; } = true;
    public bool ShowTechnicianSignature { get; set; } = true;
    /// <summary>
    /// Stored as a plain string rather than an enum, so consumers compare text, and the default is
    /// Html.
    /// </summary>
    public string DefaultExportFormat { get; set; } = "Html";
    public bool IncludeRawLogHash { get; set; } = true;
    public bool IncludeTransferSummary { get; set; } = true;
}

/// <summary>
/// RuleId is free text; Category and Status default to Unknown and RiskLevel defaults to Info until
/// something fills them.
/// </summary>
public class HardwareTestFinding
{
    public string RuleId { get; set; } = string.Empty;
    public HardwareTestCategory Category { get; set; } = HardwareTestCategory.Unknown;
    public HardwareTestStatus Status { get; set; } = HardwareTestStatus.Unknown;
    public HardwareTestRiskLevel RiskLevel { get; set; } = HardwareTestRiskLevel.Info;
    public string Title { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public string TechnicianNote { get; set; } = string.Empty;
    public string CustomerNote { get; set; } = string.Empty;
}

public class HardwareTestLogEntry
{
    /// <summary>
    /// Nullable because an entry may have no time; a TimeSpan holds an elapsed time or a time of
    /// day, not a calendar date.
    /// </summary>
    public TimeSpan? Timestamp { get; set; }
    public string RawLine { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string TestName { get; set; } = string.Empty;
    /// <summary>
    /// RawStatus is a string kept alongside the enum Status, so the two can differ.
    /// </summary>
    public string RawStatus { get; set; } = string.Empty;
    public HardwareTestStatus Status { get; set; } = HardwareTestStatus.Unknown;
    public HardwareTestCategory Category { get; set; } = HardwareTestCategory.Unknown;
    public string Detail { get; set; } = string.Empty;
    /// <summary>
    /// Flags that mark the entry as RF detail or sensor inventory; both start false.
    /// </summary>
    public bool IsRfDetail { get; set; }
    public bool IsSensorInventory { get; set; }
}

public sealed class HardwareTestLogTransferSession
{
    /// <summary>
    /// Serial and model default to the literal text unknown rather than empty, and StartedAt takes
    /// local time when the session object is constructed.
    /// </summary>
    public string DeviceSerial { get; set; } = "unknown";
    public string DeviceModel { get; set; } = "unknown";
    public string SessionId { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; } = DateTime.Now;
    public string? MirrorPath { get; set; }
}

public sealed class HardwareTestDeviceLogCandidate
{
    /// <summary>
    /// Priority is a bare int; nothing here fixes whether lower or higher values come first.
    /// </summary>
    public int Priority { get; set; }
    public string Folder { get; set; } = string.Empty;
    public string LogPath { get; set; } = string.Empty;
    public string StatusPath { get; set; } = string.Empty;
    public string SummaryPath { get; set; } = string.Empty;
}

public sealed class HardwareTestLogValidationResult
{
    /// <summary>
    /// State starts as Failed, so a validation result that is never updated reports failure;
    /// IsEmpty and IsUsable start false and TestLineCount starts at zero.
    /// </summary>
    public HardwareTestLogTransferState State { get; set; } = HardwareTestLogTransferState.Failed;
    public bool IsEmpty { get; set; }
    public bool IsUsable { get; set; }
    public int TestLineCount { get; set; }
    public bool HasStartMarker { get; set; }
    public bool HasCompletionMarker { get; set; }
    public bool HasResultStatusLine { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// This list is get-only: callers add warnings to the existing instance but cannot replace it.
    /// </summary>
    public List<string> Warnings { get; } = new();
}

public sealed class HardwareTestLogTransferResult
{
    /// <summary>
    /// State starts at NotStarted, and LocalPath, Validation and TelemetryPath stay null until
    /// assigned, while the remote content strings start empty.
    /// </summary>
    public HardwareTestLogTransferState State { get; set; } = HardwareTestLogTransferState.NotStarted;
    public string? LocalPath { get; set; }
    public HardwareTestLogValidationResult? Validation { get; set; }
    public string? TelemetryPath { get; set; }
    public string Message { get; set; } = string.Empty;
    public string RemoteLogContent { get; set; } = string.Empty;
    public string RemoteStatusContent { get; set; } = string.Empty;
    public string RemoteSummaryContent { get; set; } = string.Empty;
    public string MergedContent { get; set; } = string.Empty;
}

public sealed class HardwareTestTransferAttempt
{
    public int Attempt { get; set; }
    public DateTime At { get; set; } = DateTime.Now;
    public string FileKind { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    /// <summary>
    /// Starts at UnknownError, the opposite of the telemetry's Success default, so an attempt shows
    /// success only after it is explicitly set.
    /// </summary>
    public HardwareTestAdbReadState AdbState { get; set; } = HardwareTestAdbReadState.UnknownError;
    public string Message { get; set; } = string.Empty;
}

public sealed class HardwareTestRemoteReadTelemetry
{
    /// <summary>
    /// SelectedRemotePath is null until assigned; the four lists below are get-only, so telemetry
    /// is built by appending to them.
    /// </summary>
    public string? SelectedRemotePath { get; set; }
    public List<string> RemoteCandidates { get; } = new();
    public List<HardwareTestTransferAttempt> Attempts { get; } = new();
    public List<string> WarningMessages { get; } = new();
    public List<string> ErrorMessages { get; } = new();
    public bool StatusFileRead { get; set; }
    public bool SummaryFileRead { get; set; }
    public bool LogcatFallbackUsed { get; set; }
    /// <summary>
    /// Starts at Success, unlike each attempt's UnknownError default; the counters start at zero
    /// and HardFailureReason starts empty.
    /// </summary>
    public HardwareTestAdbReadState AdbState { get; set; } = HardwareTestAdbReadState.Success;
    public int RetryAttempts { get; set; }
    public int SoftMissCount { get; set; }
    public string HardFailureReason { get; set; } = string.Empty;
}

/// <summary>
/// StartedAt and FinishedAt are nullable here even though the session's StartedAt always has a
/// value, and FinalState is text rather than the transfer state enum.
/// </summary>
public sealed class HardwareTestTransferSummary
{
    public string SessionId { get; set; } = string.Empty;
    public string DeviceSerial { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string FinalState { get; set; } = string.Empty;
    public string FinalFolder { get; set; } = string.Empty;
    public string FinalLogPath { get; set; } = string.Empty;
    public bool IsPartial { get; set; }
    public bool IsUsableForAnalysis { get; set; }
    public int TestLineCount { get; set; }
    public bool LogcatFallbackUsed { get; set; }
    public bool StatusFileRead { get; set; }
    public bool SummaryFileRead { get; set; }
    public string HardFailureReason { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the telemetry lists, these lists have setters, so a whole list can be assigned;
    /// IsUsableForAnalysis starts false.
    /// </summary>
    public List<string> WarningMessages { get; set; } = new();
    public List<string> ErrorMessages { get; set; } = new();
    public string SourceTelemetryPath { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
}

/// <summary>
/// Counts start at zero and report paths empty; IsUsableForAnalysis starts true here, the opposite
/// of the transfer summary's false default, so an item that never sets it reads as usable.
/// </summary>
public sealed class HardwareTestReportHistoryItem
{
    public string ReportId { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string DeviceSerial { get; set; } = "unknown";
    public string SourceLogPath { get; set; } = string.Empty;
    public string SourceLogHash { get; set; } = string.Empty;
    /// <summary>
    /// OverallRisk is text rather than either risk enum.
    /// </summary>
    public string OverallRisk { get; set; } = string.Empty;
    /// <summary>
    /// There is no LowCount: the risk counts cover Critical, High, Medium and Info, alongside the
    /// pass, fail, restricted and skipped status counts.
    /// </summary>
    public int CriticalCount { get; set; }
    public int HighCount { get; set; }
    public int MediumCount { get; set; }
    public int InfoCount { get; set; }
    public int PassCount { get; set; }
    public int FailCount { get; set; }
    public int RestrictedCount { get; set; }
    public int SkippedCount { get; set; }
    public string TechnicianReportPath { get; set; } = string.Empty;
    public string CustomerReportPath { get; set; } = string.Empty;
    public string HtmlReportPath { get; set; } = string.Empty;
    public string TxtReportPath { get; set; } = string.Empty;
    public string JsonReportPath { get; set; } = string.Empty;
    public string PdfReportPath { get; set; } = string.Empty;
    public string TransferTelemetryPath { get; set; } = string.Empty;
    public bool IsPartialLog { get; set; }
    public bool IsUsableForAnalysis { get; set; } = true;
    public string ShortSummary { get; set; } = string.Empty;
}

public sealed class HardwareTestReportHistoryIndex
{
    /// <summary>
    /// Version starts at 1, UpdatedAt takes local time at construction, and Items begins empty.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public List<HardwareTestReportHistoryItem> Items { get; set; } = new();
}

/// <summary>
/// Uses the same defaults as a finding: Category Unknown and RiskLevel Info.
/// </summary>
public class HardwareTestRecommendation
{
    public HardwareTestCategory Category { get; set; } = HardwareTestCategory.Unknown;
    public HardwareTestRiskLevel RiskLevel { get; set; } = HardwareTestRiskLevel.Info;
    public string TechnicianNote { get; set; } = string.Empty;
    public string CustomerNote { get; set; } = string.Empty;
}

public class HardwareTestReport
{
    /// <summary>
    /// HealthScore, DeliveryRisk and RiskReasonSummary repeat the fields of HardwareTestRiskScore;
    /// nothing in these classes copies values between the two.
    /// </summary>
    public int HealthScore { get; set; }
    public HardwareTestDeliveryRisk DeliveryRisk { get; set; } = HardwareTestDeliveryRisk.Low;
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string SourceFilePath { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public string DeviceSerial { get; set; } = string.Empty;
    public string RawLogHash { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string RiskReasonSummary { get; set; } = string.Empty;
    public string ExecutiveSummary { get; set; } = string.Empty;
    public List<HardwareTestLogEntry> Entries { get; set; } = new();
    public List<HardwareTestFinding> Findings { get; set; } = new();
    public List<HardwareFaultKnowledgeItem> KnowledgeMatches { get; set; } = new();
    public List<HardwareTestRecommendation> Recommendations { get; set; } = new();
    /// <summary>
    /// The count dictionaries start empty, so a status, risk level or category that was never
    /// counted has no key; reading it through the indexer throws KeyNotFoundException, while
    /// TryGetValue returns false.
    /// </summary>
    public Dictionary<HardwareTestStatus, int> StatusCounts { get; set; } = new();
    public Dictionary<HardwareTestRiskLevel, int> RiskCounts { get; set; } = new();
    public Dictionary<HardwareTestCategory, int> CategoryCounts { get; set; } = new();
    public List<string> HealthyComponents { get; set; } = new();
    public List<string> TestEnvironmentWarnings { get; set; } = new();
    public List<string> OsRestrictions { get; set; } = new();
    public List<string> RfSummary { get; set; } = new();
    public string SensorSummary { get; set; } = string.Empty;
    public string TechnicianReportText { get; set; } = string.Empty;
    public string CustomerReportText { get; set; } = string.Empty;
    /// <summary>
    /// RawLog sits next to the parsed Entries, and this class derives neither one from the other.
    /// </summary>
    public string RawLog { get; set; } = string.Empty;
}

public class RfCellSummary
{
    /// <summary>
    /// A nullable bool, so unknown registration stays distinct from false.
    /// </summary>
    public bool? Registered { get; set; }
    /// <summary>
    /// Every cell value, including numeric-looking ones such as FrequencyMhz, is a string, so blank
    /// means not present and any arithmetic needs parsing first.
    /// </summary>
    public string Rat { get; set; } = string.Empty;
    public string Band { get; set; } = string.Empty;
    public string Arfcn { get; set; } = string.Empty;
    public string FrequencyMhz { get; set; } = string.Empty;
    public string DlRangeMhz { get; set; } = string.Empty;
    public string UlRangeMhz { get; set; } = string.Empty;
    public string Pci { get; set; } = string.Empty;
    public string Tac { get; set; } = string.Empty;
    public string CellId { get; set; } = string.Empty;
    public string Rsrp { get; set; } = string.Empty;
    public string Rsrq { get; set; } = string.Empty;
    public string Sinr { get; set; } = string.Empty;
    public string Rssi { get; set; } = string.Empty;
    public string SignalLevel { get; set; } = string.Empty;
    public string RawBlock { get; set; } = string.Empty;
}

public class RfDiagnosticResult
{
    /// <summary>
    /// No range is enforced on Score; OverallStatus and Summary are free text, and the three lists
    /// start empty.
    /// </summary>
    public int Score { get; set; }
    public string OverallStatus { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public List<string> PossibleIssues { get; set; } = new();
    public List<string> Recommendations { get; set; } = new();
    public List<string> EvidenceLines { get; set; } = new();
}

public class RfTestSummary
{
    /// <summary>
    /// All SIM and network fields are strings, including ImeiAvailable and RadioAvailable.
    /// </summary>
    public string SimState { get; set; } = string.Empty;
    public string OperatorName { get; set; } = string.Empty;
    public string NetworkOperator { get; set; } = string.Empty;
    public string Mcc { get; set; } = string.Empty;
    public string Mnc { get; set; } = string.Empty;
    public string Roaming { get; set; } = string.Empty;
    public string VoiceNetworkType { get; set; } = string.Empty;
    public string DataNetworkType { get; set; } = string.Empty;
    public string BasebandVersion { get; set; } = string.Empty;
    public string ImeiAvailable { get; set; } = string.Empty;
    public string RadioAvailable { get; set; } = string.Empty;
    public string ServiceState { get; set; } = string.Empty;
    /// <summary>
    /// CellCount is text set independently of Cells, so it need not equal Cells.Count.
    /// </summary>
    public string CellCount { get; set; } = string.Empty;
    public List<RfCellSummary> Cells { get; set; } = new();
    /// <summary>
    /// Null when no diagnostic has been attached.
    /// </summary>
    public RfDiagnosticResult? Diagnostic { get; set; }
    public string RawText { get; set; } = string.Empty;
}
