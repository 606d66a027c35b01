namespace SelriZa.Apple.Models;

public class AppleFaceIdLiveTestResult
{
    public string BluetoothStatus { get; set; } = string.Empty;
    public string DistanceSensorSerial { get; set; } = string.Empty;
    public string DistanceSensorStatus { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public List<string> EvidenceLines { get; set; } = new();
    public string FaceIdStatus { get; set; } = string.Empty;
    public string InfraredCameraSerial { get; set; } = string.Empty;
    public string InfraredCameraStatus { get; set; } = string.Empty;
    public string InfraredDotMatrixSerial { get; set; } = string.Empty;
    public string InfraredDotMatrixStatus { get; set; } = string.Empty;
    public List<string> RawSyslogLines { get; set; } = new();
    public string Status { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public int TestDurationSeconds { get; set; }
    public DateTime TestStartedAt { get; set; }
    public List<string> Warnings { get; set; } = new();
    public string WifiStatus { get; set; } = string.Empty;
}
