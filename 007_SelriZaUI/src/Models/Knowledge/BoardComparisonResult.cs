namespace SelriZa.UI.Models.Knowledge;

/// <summary>The outcome of comparing one measured value with its board-data reference.</summary>
public sealed record BoardComparisonResult(string Status, string Difference, string Explanation, bool OutsideTolerance);
