/*
 * Holds one fault case as a record that is serialized whole to JSON. The store saves it as a row's
 * payload and the export writes it to a file; both validate it first.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelriZa.Diagnostics;

/// <summary>Stored fault case. Payload schema is explicit and exportable.</summary>
public sealed record MeasurementCase
{
    public int SchemaVersion { get; init; } = 1;
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Model { get; init; } = "";
    /// <summary>
    /// Counts saves. The default is 0 for a new case, and each store save raises it by one as a
    /// concurrency check.
    /// </summary>
    public long Revision { get; init; }
    public string Chipset { get; init; } = "";
    public string Symptom { get; init; } = "";
    public string BoardRevision { get; init; } = "";
    public string Note { get; init; } = "";
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    public CurrentObservation Current { get; init; } = new();
    public List<ComponentMeasurement> Measurements { get; init; } = new();
    public List<string> CompletedChecks { get; init; } = new();

    /// <summary>
    /// Not serialized, so it never appears in stored payloads or exports; it is rebuilt from the
    /// local time, the measurement count and the symptom.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel =>
        $"{UpdatedAt.ToLocalTime():dd.MM.yyyy HH:mm} · {Measurements.Count} ölçüm · {Symptom}";

    public override string ToString() => DisplayLabel;
}
