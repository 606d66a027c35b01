namespace SelriZa.Apple.Models;

public class AppleConnectivityAnalysisResult
{
    public string ActivationState { get; set; } = string.Empty;
    public string ActivationStatus { get; set; } = string.Empty;
    public string BasebandStatus { get; set; } = string.Empty;
    public string BasebandVersion { get; set; } = string.Empty;
    public string BluetoothAddress { get; set; } = string.Empty;
    public string BluetoothStatus { get; set; } = string.Empty;
    public string CarrierInfo { get; set; } = string.Empty;
    public bool? CellularCapable { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public bool HasCellularIdentity { get; set; }
    public string Imei { get; set; } = string.Empty;
    public string ImeiStatus { get; set; } = string.Empty;
    public string Meid { get; set; } = string.Empty;
    public string RawConnectivityInfo { get; set; } = string.Empty;
    public string RegionInfo { get; set; } = string.Empty;
    public Dictionary<string, string> SourceFields { get; set; } = new();
    public string Status { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
    public string WifiAddress { get; set; } = string.Empty;
    public string WifiStatus { get; set; } = string.Empty;
}
