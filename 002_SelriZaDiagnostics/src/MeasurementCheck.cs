namespace SelriZa.Diagnostics;

/// <summary>A suggested next measurement; Id is what CompletedChecks records.</summary>
public sealed record MeasurementCheck(string Id, string Title, string TestPoint, MeasurementKind Kind);
