using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Builds the panic analysis: decodes reset codes and maps them, maps sensor-array codes, keywords
/// and model priorities, matches likely issues, merges all of them into part candidates, sets the
/// category and confidence, and lets the knowledge base refine the result.
/// </summary>
public class ApplePanicRuleAnalyzerService
{
    private readonly ApplePanicResetCodeDecoder _resetCodeDecoder = new();
    private readonly ApplePanicResetCodeMappingService _resetCodeMapping = new();
    private readonly ApplePanicSensorArrayMappingService _sensorArrayMapping = new();
    private readonly ApplePanicKeywordMappingService _keywordMapping = new();
    private readonly ApplePanicModelPriorityService _modelPriority = new();
    private readonly ApplePanicIssueMatcherService _issueMatcher = new();
    private readonly ApplePanicKnowledgeBaseService _knowledgeBase = new();

    /// <summary>First match wins; the order runs from the most specific signal to the most general.</summary>
    private static readonly (string Category, string[] Markers)[] CategoryRules =
    [
        ("SMC / Sensor / I2C Bus Panic", ["smc panic", "smc bsc", "sensor array", "missing sensor", "i2c"]),
        ("AopAudio", ["aop panic", "aop nmi", "applespuaudio", "audio"]),
        ("Thermal", ["thermalmonitord", "thermal", "overtemp"]),
        ("Watchdog", ["watchdog", "wdt reset", "no successful checkins"]),
        ("Charging / USB", ["tristar", "hydra", "charger", "usb-c"]),
        ("KernelCpu", ["panic(cpu", "kernel data abort", "kernel instruction fetch abort", "kernel trap", "sleh_"]),
    ];

    public ApplePanicAnalysisResult Analyze(ApplePanicParseResult parseResult)
    {
        var text = $"{parseResult.PanicString}\n{parseResult.RawText}";
        var result = new ApplePanicAnalysisResult
        {
            ResetCodeDecodes = _resetCodeDecoder.Decode(text),
            SensorArrayMappings = _sensorArrayMapping.Map(text),
            KeywordMappings = _keywordMapping.Map(text),
            LikelyIssues = _issueMatcher.ExtractIssues(parseResult)
        };
        result.ResetCodeMappings = _resetCodeMapping.Map(result.ResetCodeDecodes);
        result.ModelPriorityMappings = _modelPriority.Map(parseResult, result.ResetCodeDecodes, result.SensorArrayMappings, result.KeywordMappings);

        var lowered = text.ToLowerInvariant();
        result.Category = CategoryRules.FirstOrDefault(rule => rule.Markers.Any(lowered.Contains)).Category ?? "Unknown";

        var model = parseResult.ProductModel ?? string.Empty;
        foreach (var item in result.ModelPriorityMappings)
            AddCandidate(result, item.PreferredComponent, item.Confidence, model, item.HexCode + " " + item.Reason, item.Note);
        foreach (var item in result.ResetCodeMappings)
            AddCandidate(result, item.Component, item.Confidence, model, "Reset code " + item.HexCode, item.Note);
        foreach (var item in result.SensorArrayMappings)
            AddCandidate(result, item.Component, item.Confidence, model, "Sensor array " + item.HexCode, item.Note);
        foreach (var item in result.KeywordMappings)
            AddCandidate(result, item.Component, item.Confidence, model, item.SourceLine, item.Note);
        foreach (var issue in result.LikelyIssues)
            AddCandidate(result, issue.Component, Math.Min(issue.Score, 60), model, issue.Title, issue.Reason);
        result.PartCandidates = result.PartCandidates.OrderByDescending(x => x.Confidence).ToList();
        result.InvolvedComponents = result.PartCandidates.Select(x => x.Component).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (!string.IsNullOrWhiteSpace(parseResult.PanicString))
            result.EvidenceLines.Add(parseResult.PanicString.Trim());
        foreach (var line in result.KeywordMappings.Select(x => x.SourceLine).Concat(result.LikelyIssues.Select(x => x.Title)))
        {
            if (result.EvidenceLines.Count < 5 && !result.EvidenceLines.Contains(line, StringComparer.OrdinalIgnoreCase))
                result.EvidenceLines.Add(line);
        }

        var top = result.PartCandidates.FirstOrDefault();
        result.ConfidenceScore = top?.Confidence ?? (result.Category == "Unknown" ? 15 : 35);
        result.ConfidenceLevel = result.ConfidenceScore >= 70 ? "High" : result.ConfidenceScore >= 40 ? "Medium" : "Low";
        result.Summary = top is null
            ? (result.Category == "Unknown" ? "Panic kaydinda bilinen bir ariza paterni bulunamadi." : $"{result.Category} paterni bulundu; parca adayi belirlenemedi.")
            : $"{result.Category}: en guclu aday {top.Component}.";

        _knowledgeBase.Apply(result, parseResult);
        return result;
    }

    /// <summary>One candidate per component; a repeat keeps the higher confidence and adds its evidence.</summary>
    private static void AddCandidate(ApplePanicAnalysisResult result, string component, int confidence, string model, string evidence, string note)
    {
        if (string.IsNullOrWhiteSpace(component))
            return;
        var existing = result.PartCandidates.FirstOrDefault(x => string.Equals(x.Component, component, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            result.PartCandidates.Add(new ApplePanicPartCandidate { Component = component, Confidence = confidence, DetectedModel = model, Evidence = evidence.Trim(), Note = note });
            return;
        }

        existing.Confidence = Math.Max(existing.Confidence, confidence);
        if (!existing.Evidence.Contains(evidence.Trim(), StringComparison.OrdinalIgnoreCase))
            existing.Evidence = (existing.Evidence + "; " + evidence.Trim()).Trim(' ', ';');
    }
}
