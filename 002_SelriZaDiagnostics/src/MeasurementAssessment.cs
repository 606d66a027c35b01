namespace SelriZa.Diagnostics;

/// <summary>Result of MeasurementEngine.Evaluate: evidence level, candidates, supporting observations, next checks and warnings.</summary>
public sealed record MeasurementAssessment(
    string EvidenceLevel,
    int NumericEvidenceCount,
    IReadOnlyList<string> Candidates,
    IReadOnlyList<string> Support,
    IReadOnlyList<MeasurementCheck> NextChecks,
    IReadOnlyList<string> Warnings);
