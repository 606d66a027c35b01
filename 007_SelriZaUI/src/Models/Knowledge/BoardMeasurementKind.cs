namespace SelriZa.UI.Models.Knowledge;

public enum BoardMeasurementKind
{
    Diode,
    Voltage,
    Resistance
}
