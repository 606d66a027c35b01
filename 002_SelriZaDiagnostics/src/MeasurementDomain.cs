namespace SelriZa.Diagnostics;

/// <summary>Component/path fault diagnostics. MeasurementDomain.cs.</summary>
public enum ComponentKind
{
    Rail,
    Resistor,
    Capacitor,
    Inductor,
    Diode,
    Protection
}

public enum MeasurementKind
{
    Voltage,
    Resistance,
    Diode,
    Capacitance,
    Inductance
}

public enum BoardState
{
    PoweredOff,
    PoweredOn,
    Removed
}

/// <summary>Real measured supply point; never invent from current limit.</summary>
public enum SupplyPoint
{
    /// <summary>
    /// Unknown is the default. Validate refuses numeric current data while it is selected.
    /// </summary>
    Unknown,
    Usb,
    BatteryConnector
}

/// <summary>Initial and power-button response populations.</summary>
public enum CurrentPattern
{
    /// <summary>
    /// Enums are stored by name, and Validate rejects numeric values outside the defined members.
    /// </summary>
    Unknown,
    NoResponse,
    LowStable,
    RiseAndDrop,
    Repeating,
    LogoStall,
    HighBeforePower,
    NormalNoImage
}
