namespace SelriZa.UI.Models.Knowledge;

public enum BoardMeasurementKind
{
    Resistance,
    Voltage
}
