/*
 * Persists lab verification sessions to disk and reads them back as a history list. SaveAsync
 * writes each session into one shared folder under the common application data directory, as an
 * indented JSON file plus a plain-text summary, with enums stored by name. LoadHistory scans that
 * folder for the JSON files and projects each into a history item, deriving a suggested tier from
 * the saved recommendation. ExportAsync writes the same JSON to a path the caller chooses, without
 * changing the session or using the folder.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkLabReportService : IMtkLabReportService, IMtkLabHistoryService
{
    /// <summary>
    /// SaveAsync writes here and LoadHistory reads here, and LoadHistory only finds JSON files in
    /// this folder that carry the mtk-lab- prefix.
    /// </summary>
    public string LabReportFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "MtkBootloaderLogs", "LabReports");
    /// <summary>
    /// The string enum converter is needed both when writing and when reading, so saved files can
    /// only be parsed back with these same options.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public async Task<string> SaveAsync(MtkLabVerificationSession session, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(LabReportFolder);
        // The stem is mtk-lab-, then the creation time as yyyyMMdd-HHmmss, then the first eight
        // characters of SessionId, which must be at least eight long or the range throws. The JSON
        // and TXT files share this stem, so a second save in the same second overwrites both.
        var baseName = $"mtk-lab-{session.CreatedAt:yyyyMMdd-HHmmss}-{session.SessionId[..8]}";
        var jsonPath = Path.Combine(LabReportFolder, baseName + ".json");
        var txtPath = Path.Combine(LabReportFolder, baseName + ".txt");
        // The session is changed before serializing, so the written JSON already holds its own
        // report path and a ReportFile evidence entry; each further save adds another such entry.
        session.ReportPath = jsonPath;
        session.Evidence.Add(new MtkLabEvidence { Type = MtkLabEvidenceType.ReportFile, Summary = "Lab report JSON/TXT", Details = jsonPath, FilePath = jsonPath });
        await File.WriteAllTextAsync(jsonPath, JsonSerializer.Serialize(session, _jsonOptions), cancellationToken);
        await File.WriteAllTextAsync(txtPath, BuildTextReport(session), cancellationToken);
        return jsonPath;
    }

    public async Task<string> ExportAsync(MtkLabVerificationSession session, string targetPath, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        await File.WriteAllTextAsync(targetPath, JsonSerializer.Serialize(session, _jsonOptions), cancellationToken);
        return targetPath;
    }

    public IReadOnlyList<MtkLabHistoryItem> LoadHistory()
    {
        if (!Directory.Exists(LabReportFolder)) return Array.Empty<MtkLabHistoryItem>();
        var list = new List<MtkLabHistoryItem>();
        // Newest files by last write time come first, capped at 200; TXT reports do not match the
        // pattern.
        foreach (var file in Directory.GetFiles(LabReportFolder, "mtk-lab-*.json").OrderByDescending(File.GetLastWriteTime).Take(200))
        {
            // A file that fails to read or parse is skipped, so one bad report does not stop the
            // rest of the list.
            try
            {
                var session = JsonSerializer.Deserialize<MtkLabVerificationSession>(File.ReadAllText(file), _jsonOptions);
                if (session == null) continue;
                // BlockingCount uses the same rule as the recommendation service, blocking and
                // Blocked or Failed. A missing device snapshot yields empty strings and MatchType
                // None.
                list.Add(new MtkLabHistoryItem { CreatedAt = session.CreatedAt, Device = session.DeviceSnapshot?.DeviceName ?? string.Empty, Product = session.DeviceSnapshot?.FastbootProduct ?? string.Empty, Chipset = session.DeviceSnapshot?.Chipset ?? string.Empty, MatchType = session.DeviceSnapshot?.MatchType ?? MtkSupportMatchType.None, FinalStatus = session.FinalStatus, FinalRecommendation = session.FinalRecommendation, SuggestedTier = ResolveSuggestedTier(session.FinalRecommendation), BlockingCount = session.Steps.Count(x => x.Blocking && x.Status is MtkLabStepStatus.Blocked or MtkLabStepStatus.Failed), ReportPath = file });
            }
            catch
            {
            }
        }
        return list;
    }

    /// <summary>
    /// Builds the readable companion file: header fields, the device snapshot as indented JSON, a
    /// support match line, then one line per step, evidence item and note, joined with the platform
    /// newline.
    /// </summary>
    private static string BuildTextReport(MtkLabVerificationSession session)
    {
        var lines = new List<string>
        {
            "SelriZa MTK Lab Verification Report",
            "Session: " + session.SessionId,
            "CreatedAt: " + session.CreatedAt,
            "Operator: " + session.OperatorName,
            "FinalStatus: " + session.FinalStatus,
            "FinalRecommendation: " + session.FinalRecommendation,
            "RecommendationMessage: " + session.FinalRecommendationMessage,
            "IMPORTANT: Bu oturumda gercek cihaz islemi, unlock, relock veya write yapilmadi.",
            string.Empty,
            "Device Snapshot:",
            JsonSerializer.Serialize(session.DeviceSnapshot, new JsonSerializerOptions{WriteIndented=true, Converters={new JsonStringEnumConverter()}}),
            string.Empty,
            "Support Match:",
            $"{session.SupportProfile?.Brand} {session.SupportProfile?.Model} {session.SupportProfile?.Chipset} / {session.SupportProfile?.SupportStatus}",
            string.Empty,
            "Steps:"
        };
        lines.AddRange(session.Steps.Select(x => $"{x.Order}. {x.StepName} [{x.Status}] Blocking={x.Blocking} - {x.Message}"));
        lines.Add(string.Empty);
        lines.Add("Evidence:");
        // The u format gives each evidence line a sortable universal timestamp.
        lines.AddRange(session.Evidence.Select(x => $"{x.CreatedAt:u} {x.Type} {x.Summary} {x.Hash}"));
        lines.Add(string.Empty);
        lines.Add("Operator Notes:");
        lines.AddRange(session.Notes.Select(x => $"{x.CreatedAt:u} {x.OperatorName}: {x.Note}"));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Only the four promotion recommendations map to tiers, with PromoteToTier4_ProfileReady
    /// landing on Tier4_ExternalEngineReady; the block and keep recommendations all fall back to
    /// Tier1_DetectedOnly.
    /// </summary>
    private static MtkSupportTier ResolveSuggestedTier(MtkLabRecommendation recommendation)
        => recommendation switch
        {
            MtkLabRecommendation.PromoteToTier2_ReadInfoVerified => MtkSupportTier.Tier2_ReadInfoVerified,
            MtkLabRecommendation.PromoteToTier3_DryRunVerified => MtkSupportTier.Tier3_DryRunVerified,
            MtkLabRecommendation.PromoteToTier4_ProfileReady => MtkSupportTier.Tier4_ExternalEngineReady,
            MtkLabRecommendation.CandidateForTier5_ServiceSupported => MtkSupportTier.Tier5_ServiceSupported,
            _ => MtkSupportTier.Tier1_DetectedOnly
        };
}
