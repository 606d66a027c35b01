namespace SelriZa.UI.Models.Samsung;

public enum SamsungDeviceConnectionState
{
    Searching,
    None,
    Found,
    MultipleCandidates,
    Unknown,
    DriverIssue
}
