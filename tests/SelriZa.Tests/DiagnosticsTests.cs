using SelriZa.Diagnostics;

namespace SelriZa.Tests;

public sealed class DiagnosticsTests
{
    private static MeasurementCase LeakCase(params string[] completed) => new()
    {
        Model = "SM-A525F",
        Symptom = "Açılmıyor",
        Current = new CurrentObservation { Supply = SupplyPoint.BatteryConnector, Voltage = 4m, LimitAmps = 2m, StableAmps = 0.4m, Pattern = CurrentPattern.HighBeforePower },
        Measurements =
        {
            new ComponentMeasurement { Component = ComponentKind.Rail, Kind = MeasurementKind.Resistance, TestPoint = "VBAT", Value = 0.4m, Unit = "Ω" },
            new ComponentMeasurement { Component = ComponentKind.Rail, Kind = MeasurementKind.Voltage, TestPoint = "VSYS", Value = 3.2m, ExpectedValue = 4m, TolerancePercent = 5m },
        },
        CompletedChecks = completed.ToList(),
    };

    [Fact]
    public void Assessment_FromMeasurements_NamesCandidatesChecksAndWarnings()
    {
        var result = MeasurementEngine.Evaluate(LeakCase("thermal"));

        Assert.Equal(3, result.NumericEvidenceCount);
        Assert.Equal("Birden fazla ölçümle destekli", result.EvidenceLevel);
        Assert.Contains(result.Candidates, c => c.StartsWith("Tuş öncesi tüketim"));
        Assert.Contains(result.Candidates, c => c.StartsWith("VSYS: teknisyenin beyan ettiği referansın dışında"));
        Assert.Contains(result.NextChecks, c => c.Id == "rail-resistance" && c.Kind == MeasurementKind.Resistance);
        Assert.DoesNotContain(result.NextChecks, c => c.Id == "thermal");
        Assert.Contains(result.Warnings, w => w.StartsWith("VBAT: düşük hat direnci"));
    }

    [Fact]
    public void CurrentLimit_OverridesThePatternAndTheEvidenceLevel()
    {
        var data = LeakCase() with { Current = LeakCase().Current with { CurrentLimited = true } };
        var result = MeasurementEngine.Evaluate(data);

        Assert.Equal("Koşullu — besleme doğrulanmalı", result.EvidenceLevel);
        Assert.Equal(new[] { "supply-setup", }, result.NextChecks.Select(c => c.Id).Where(id => !id.StartsWith("verify-")));
    }

    [Fact]
    public void Codec_RefusesWhatCannotBeMeasured()
    {
        Assert.Throws<InvalidDataException>(() => MeasurementEngine.Evaluate(LeakCase() with { Current = new CurrentObservation { StableAmps = 0.1m } }));
        Assert.Throws<InvalidDataException>(() => MeasurementCodec.Validate(new ComponentMeasurement { Kind = MeasurementKind.Resistance, State = BoardState.PoweredOn, TestPoint = "R1", Value = 1m, Unit = "Ω" }));
        Assert.Throws<InvalidDataException>(() => MeasurementCodec.Validate(new ComponentMeasurement { TestPoint = "TP1", IsOpen = true }));
        Assert.Equal(0.06m, MeasurementCodec.Number("0,06"));
    }

    [Fact]
    public void Store_SavesByModel_AndRefusesAStaleRevision()
    {
        var path = Path.Combine(Path.GetTempPath(), "selriza-measure-" + Guid.NewGuid().ToString("N"), "cases.db");
        var store = new MeasurementStore(path);
        var saved = store.Save(LeakCase());

        var read = Assert.Single(store.Read(" sm-a525f "));
        Assert.Equal(1, read.Revision);
        Assert.Equal(saved.Measurements.Count, read.Measurements.Count);
        Assert.Throws<InvalidOperationException>(() => store.Save(saved with { Revision = 0 }));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void Reference_DecodesMarkings_ColourBands_AndOhmsLaw()
    {
        Assert.Equal("4700 Ω", ElectronicsReference.DecodeText(ComponentKind.Resistor, "472"));
        Assert.Equal("4.7 µH", ElectronicsReference.DecodeText(ComponentKind.Inductor, "4R7"));
        Assert.Equal("2200 pF ±%5", ElectronicsReference.DecodeText(ComponentKind.Capacitor, "222 J"));
        Assert.Throws<InvalidDataException>(() => ElectronicsReference.DecodeText(ComponentKind.Resistor, "?"));

        // Yellow, violet, red, gold: 4.7 kΩ ±5 %; a digit colour in the tolerance band is refused.
        Assert.Equal((4700m, 5m), ElectronicsReference.ColorResistance(4, 7, 2, 10));
        Assert.Throws<InvalidDataException>(() => ElectronicsReference.ColorResistance(4, 7, 2, 0));

        Assert.Equal((5m, 0.5m, 10m, 2.5m), ElectronicsReference.OhmsLaw(5m, null, 10m));
        Assert.Throws<InvalidDataException>(() => ElectronicsReference.OhmsLaw(5m, null, null));
    }
}
