/*
 * Holds one technician-entered test-point reading as an immutable record and derives its display
 * texts from the stored fields. The label properties go through Labels. ValueText and ReverseText
 * build the reading as shown to the user. BaseValue converts the entry with
 * MeasurementCodec.Scale(Unit) so that the engine compares readings in one base unit.
 */
namespace SelriZa.Diagnostics;

public sealed record ComponentMeasurement
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public DateTimeOffset RecordedAt { get; init; } = DateTimeOffset.UtcNow;

    public ComponentKind Component { get; init; } = ComponentKind.Rail;

    public MeasurementKind Kind { get; init; } = MeasurementKind.Voltage;

    public BoardState State { get; init; } = BoardState.PoweredOff;

    public string TestPoint { get; init; } = "";

    public decimal? Value { get; init; }

    public string Unit { get; init; } = "V";

    public bool IsOpen { get; init; }

    public decimal? ReverseValue { get; init; }

    public bool ReverseIsOpen { get; init; }

    public decimal? ExpectedValue { get; init; }

    public decimal? TolerancePercent { get; init; }

    public string Note { get; init; } = "";

    public string ComponentLabel => Labels.Component(Component);

    public string KindLabel => Labels.Measurement(Kind);

    public string StateLabel => Labels.State(State);

    /// <summary>
    /// An open reading shows "OL" whatever Value holds. A null Value formats as empty text, leaving
    /// only a space and the unit.
    /// </summary>
    public string ValueText => IsOpen ? "OL" : $"{Value:G} {Unit}";

    /// <summary>
    /// Only diode readings have a reverse text. An open reverse reading takes precedence over its
    /// value, and a missing value shows the "not measured" text.
    /// </summary>
    public string ReverseText => Kind == MeasurementKind.Diode
        ? (ReverseIsOpen ? "OL" : ReverseValue is null ? "Ölçülmedi" : $"{ReverseValue:G} {Unit}")
        : "—";

    /// <summary>Tüketim/bağlantı sınıflaması için temel birim.</summary>
    public decimal? BaseValue => Value is null ? null : Value.Value * MeasurementCodec.Scale(Unit);
}
