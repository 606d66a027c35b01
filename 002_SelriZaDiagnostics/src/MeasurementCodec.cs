/*
 * Holds the shared JSON settings, unit scaling, number parsing and the validation rules that gate
 * every save, read and export of a case. Validate(MeasurementCase) checks the case fields and the
 * current observation, then hands each measurement to Validate(ComponentMeasurement). A failed
 * rule throws InvalidDataException with a Turkish message, so callers reject the whole case
 * instead of repairing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SelriZa.Diagnostics;

/// <summary>Bounded guard parsing and strict exchange semantics.</summary>
public static class MeasurementCodec
{
    /// <summary>
    /// Enums are written as member names rather than numbers, so stored payloads depend on the enum
    /// member names.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Json { get; } = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Gives the factor from each display unit to its base unit: 4.7 kΩ scales to 4.7 × 1000 = 4700
    /// Ω. Keys use the default case-sensitive comparer, so "mV" and "MΩ" stay distinct.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, decimal> UnitScales =
        new Dictionary<string, decimal>
        {
            ["V"] = 1m, ["mV"] = 0.001m, ["Ω"] = 1m, ["kΩ"] = 1000m,
            ["MΩ"] = 1_000_000m, ["pF"] = 0.000_000_000_001m,
            ["nF"] = 0.000_000_001m, ["µF"] = 0.000_001m,
            ["nH"] = 0.000_000_001m, ["µH"] = 0.000_001m, ["mH"] = 0.001m
        };

    /// <summary>
    /// An unknown unit throws instead of falling back to a default factor.
    /// </summary>
    public static decimal Scale(string unit) =>
        UnitScales.TryGetValue(unit, out var v) ? v : throw new InvalidDataException("Birim tanınmadı.");

    /// <summary>
    /// Voltage and diode readings share V and mV. Inductance, and any undefined kind, gets the
    /// default arm's henry units.
    /// </summary>
    public static string[] Units(MeasurementKind kind) => kind switch
    {
        MeasurementKind.Voltage => new[] { "V", "mV" },
        MeasurementKind.Resistance => new[] { "Ω", "kΩ", "MΩ" },
        MeasurementKind.Diode => new[] { "V", "mV" },
        MeasurementKind.Capacitance => new[] { "pF", "nF", "µF" },
        _ => new[] { "nH", "µH", "mH" }
    };

    /// <summary>
    /// Returns null for blank input, so an empty field means "not entered" rather than zero.
    /// </summary>
    public static decimal? Number(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // A comma is rewritten as a dot, so "0,06" and "0.06" both give 0.06. AllowThousands is
        // not set, so "1.000,5" becomes "1.000.5", fails to parse and throws; exponents are
        // rejected too.
        bool ok = decimal.TryParse(text.Trim().Replace(',', '.'),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var v);
        // The magnitude limit of 10^12 matches the bound that Validate applies to measurement
        // values.
        if (!ok || Math.Abs(v) > 1_000_000_000_000m)
            throw new InvalidDataException("Sayı geçersiz. Örnek: 0,06 veya 0.06; binlik ayırıcı kullanmayın.");
        return v;
    }

    /// <summary>
    /// Only schema version 1 is accepted. Length and count limits bound the size of a case before
    /// it is serialized.
    /// </summary>
    public static void Validate(MeasurementCase data)
    {
        if (data.SchemaVersion != 1 || data.Id == Guid.Empty || data.Revision < 0
            || string.IsNullOrWhiteSpace(data.Model) || data.Model.Length > 180)
            throw new InvalidDataException("Vaka kimliği veya cihaz modeli geçersiz.");
        if (data.Chipset.Length > 180 || data.Symptom.Length > 250 || data.BoardRevision.Length > 180
            || data.Note.Length > 8_000 || data.Measurements.Count > 500
            || data.CompletedChecks.Count > 100
            || data.Measurements.Select(m => m.Id).Distinct().Count() != data.Measurements.Count)
            throw new InvalidDataException("Vaka boyutu veya ölçüm kimlikleri geçersiz.");
        var observation = data.Current;
        // Enum.IsDefined rejects numeric values that were cast or deserialized outside the
        // declared members.
        if (!Enum.IsDefined(observation.Supply) || !Enum.IsDefined(observation.Pattern))
            throw new InvalidDataException("Akım profili geçersiz.");
        // Null readings pass these relational patterns, so each reading is optional. A value that
        // is present must lie within 0–100, and the voltage and limit must also be above zero.
        if (observation.Voltage is <= 0 or > 100 || observation.LimitAmps is <= 0 or > 100
            || new[] { observation.InitialAmps, observation.PeakAmps, observation.StableAmps }
                .Any(v => v is < 0 or > 100))
            throw new InvalidDataException("Besleme/akım değeri geçersiz.");
        // Any numeric reading or current-limit flag requires a real supply point. For example, a 4
        // V reading with Supply Unknown throws.
        if ((observation.HasNumbers || observation.CurrentLimited
                || observation.Voltage != null || observation.LimitAmps != null)
            && observation.Supply == SupplyPoint.Unknown)
            throw new InvalidDataException("Sayısal akım/besleme kaydı için USB veya batarya konnektörü seçin.");
        // A single bad measurement fails the whole case.
        foreach (var item in data.Measurements)
            Validate(item);
    }

    /// <summary>
    /// Each rule below throws on the first violation, so the order decides which message the user
    /// sees.
    /// </summary>
    public static void Validate(ComponentMeasurement item)
    {
        if (item.Id == Guid.Empty || !Enum.IsDefined(item.Kind) || !Enum.IsDefined(item.Component)
            || !Enum.IsDefined(item.State) || string.IsNullOrWhiteSpace(item.TestPoint)
            || item.TestPoint.Length > 160 || item.Note.Length > 4_000)
            throw new InvalidDataException("Ölçüm noktası veya bileşen bilgisi geçersiz.");
        // The unit must be one of the kind's units under an exact ordinal match, so "kΩ" on a
        // voltage reading is rejected.
        if (!Units(item.Kind).Contains(item.Unit, StringComparer.Ordinal))
            throw new InvalidDataException("Ölçüm türü ile birim uyuşmuyor.");
        // Only voltage may be measured on a powered board; every other kind needs the PoweredOff
        // or Removed state.
        if (item.State == BoardState.PoweredOn && item.Kind != MeasurementKind.Voltage)
            throw new InvalidDataException("Direnç, diyot, kapasite ve endüktans ölçümleri enerjisiz kartta veya devreden ayrılmış bileşende kaydedilir.");
        // && binds tighter than ||, so each line pairs one measurement kind with the components it
        // may be taken on; resistance and voltage have no restriction.
        if (item.Kind == MeasurementKind.Capacitance && item.Component != ComponentKind.Capacitor
            || item.Kind == MeasurementKind.Inductance && item.Component != ComponentKind.Inductor
            || item.Kind == MeasurementKind.Diode
               && item.Component is not (ComponentKind.Diode or ComponentKind.Protection))
            throw new InvalidDataException("Bileşen türü ile ölçüm yöntemi uyuşmuyor.");
        if (item.IsOpen && item.Kind is not (MeasurementKind.Resistance or MeasurementKind.Diode))
            throw new InvalidDataException("OL yalnızca direnç veya diyot ölçümünde kullanılabilir.");
        // Exactly one of the two is required: a numeric value, or the open-line flag.
        if (item.IsOpen == item.Value.HasValue)
            throw new InvalidDataException("Bir sayısal değer veya OL seçin.");
        if (item.Kind != MeasurementKind.Diode && (item.ReverseIsOpen || item.ReverseValue != null))
            throw new InvalidDataException("Ters yön yalnızca diyot ölçümünde kullanılır.");
        // The reverse direction may be left empty, but it cannot be both open and numeric.
        if (item.ReverseIsOpen && item.ReverseValue != null)
            throw new InvalidDataException("Ters yönde değer veya OL seçin.");
        // Negative values are allowed only for voltage. A diode drop of -0.5 is rejected, while
        // -0.5 V is kept.
        if (new[] { item.Value, item.ReverseValue, item.ExpectedValue }
                .Any(v => v != null && Math.Abs(v.Value) > 1_000_000_000_000m)
            || item.Kind != MeasurementKind.Voltage
               && new[] { item.Value, item.ReverseValue }
                   .Any(v => v is < 0))
            throw new InvalidDataException("Ölçüm değeri geçersiz.");
        // Expected value and tolerance come as a pair. For example, 100 with 5 % is accepted, and
        // 100 alone throws.
        if ((item.ExpectedValue == null) != (item.TolerancePercent == null)
            || item.ExpectedValue is <= 0
            || item.TolerancePercent is < 0 or > 100)
            throw new InvalidDataException("Beklenen değer pozitif olmalı; toleransla birlikte girilmeli (%0–100).");
        if (item.IsOpen && item.ExpectedValue != null)
            throw new InvalidDataException("OL kaydı sayısal toleransla karşılaştırılamaz.");
    }
}
