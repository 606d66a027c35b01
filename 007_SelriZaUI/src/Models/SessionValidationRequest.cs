namespace SelriZa.UI.Models;

public class SessionValidationRequest
{
    public int? CustomerId { get; set; }
    public int? UserId { get; set; }
    public int? LicenseId { get; set; }
    public int? DeviceId { get; set; }
    public string? UserName { get; set; }
    public string ProgramName { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
    public string HardwareHash { get; set; } = string.Empty;
}
