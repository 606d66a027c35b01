/*
 * Maps the diagnostic enums to the Turkish text shown to the user, with one static switch per
 * enum. Each switch names every member but one (Protection, Inductance, Removed or Unknown), which
 * falls to the default arm together with any undefined numeric value, so a newly added enum member
 * gets that default text until it is given its own arm.
 */
namespace SelriZa.Diagnostics;

/// <summary>Short Turkish instructions for board-level measurements.</summary>
public static class Labels
{
    /// <summary>
    /// Protection is never named here; it and any out-of-range value get the last text.
    /// </summary>
    public static string Component(ComponentKind value) => value switch
    {
        ComponentKind.Rail => "Besleme / hat",
        ComponentKind.Resistor => "Direnç",
        ComponentKind.Capacitor => "Kondansatör",
        ComponentKind.Inductor => "Bobin",
        ComponentKind.Diode => "Diyot",
        _ => "TVS / koruma elemanı"
    };

    public static string Measurement(MeasurementKind value) => value switch
    {
        MeasurementKind.Voltage => "Gerilim",
        MeasurementKind.Resistance => "Direnç",
        MeasurementKind.Diode => "Diyot modu",
        MeasurementKind.Capacitance => "Kapasite",
        _ => "Endüktans"
    };

    public static string State(BoardState value) => value switch
    {
        BoardState.PoweredOff => "Kart enerjisiz",
        BoardState.PoweredOn => "Kart enerjili",
        _ => "Bileşen devreden ayrılmış"
    };

    /// <summary>
    /// Unknown comes first in SupplyPoint but is reached only through the default arm.
    /// </summary>
    public static string Supply(SupplyPoint value) => value switch
    {
        SupplyPoint.Usb => "USB girişi",
        SupplyPoint.BatteryConnector => "Batarya konnektörü",
        _ => "Ölçülmedi / bilinmiyor"
    };

    /// <summary>
    /// CurrentPattern.Unknown, and any undefined value, gets the "not selected" text.
    /// </summary>
    public static string Pattern(CurrentPattern value) => value switch
    {
        CurrentPattern.NoResponse => "Power tuşunda tepki yok",
        CurrentPattern.LowStable => "Düşük seviyede sabit",
        CurrentPattern.RiseAndDrop => "Yükselip düşüyor",
        CurrentPattern.Repeating => "Tekrarlayan açılış darbeleri",
        CurrentPattern.LogoStall => "Logoda sabit kalıyor",
        CurrentPattern.HighBeforePower => "Tuşa basmadan yüksek tüketim",
        CurrentPattern.NormalNoImage => "Açılış tepkisi var, görüntü yok",
        _ => "Seçilmedi"
    };
}
