namespace SelriZa.UI.Models.Knowledge;

/// <summary>
/// Reads board data text: one reading per line, tab- or space-separated as
/// NET KIND VALUE [CONDITION] [# note], KIND being D (diode), V (voltage) or R (resistance).
/// '#' lines are comments, "Board:" names the board. Lines that do not fit are counted as skipped.
/// The same net, kind and condition with different values are all marked as conflicting.
/// </summary>
public static class OpenBoardDataParser
{
    public static OpenBoardDataDocument ParseDocument(string text, string? boardPath = null)
    {
        var document = new OpenBoardDataDocument { RawText = text, BoardPath = boardPath ?? string.Empty };
        foreach (var rawLine in text.Replace("\r", string.Empty).Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
                continue;
            if (line.StartsWith("Board:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("# Board:", StringComparison.OrdinalIgnoreCase))
            {
                document.Name = line[(line.IndexOf(':') + 1)..].Trim();
                continue;
            }

            if (line.StartsWith('#'))
                continue;

            var noteIndex = line.IndexOf('#');
            var note = noteIndex > 0 ? line[(noteIndex + 1)..].Trim() : string.Empty;
            var parts = (noteIndex > 0 ? line[..noteIndex] : line).Split(['\t', ' '], 4, StringSplitOptions.RemoveEmptyEntries);
            BoardMeasurementKind? kind = parts.Length >= 3 ? parts[1].ToUpperInvariant() switch
            {
                "D" or "DIODE" => BoardMeasurementKind.Diode,
                "V" or "VOLTAGE" => BoardMeasurementKind.Voltage,
                "R" or "RESISTANCE" => BoardMeasurementKind.Resistance,
                _ => null
            } : null;
            if (kind is null)
            {
                document.SkippedLines++;
                continue;
            }

            document.Readings.Add(new OpenBoardDataReading { NetName = parts[0], Kind = kind.Value, ValueText = parts[2], Condition = parts.Length > 3 ? parts[3].Trim() : string.Empty, Note = note });
        }

        foreach (var group in document.Readings.GroupBy(x => (x.NetName.ToUpperInvariant(), x.Kind, x.Condition)).Where(g => g.Select(x => x.ValueText).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1))
        foreach (var reading in group)
            reading.HasConflict = true;

        if (string.IsNullOrWhiteSpace(document.Name))
            document.Name = Path.GetFileNameWithoutExtension(document.BoardPath);
        return document;
    }
}
