namespace SelriZa.UI.Models;

/// <summary>The licence panel's answer to a login or a session validation.</summary>
public class LoginResponse
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public int? CustomerId { get; set; }
    public int? UserId { get; set; }
    public int? LicenseId { get; set; }
    public int? DeviceId { get; set; }
    public string ProgramName { get; set; } = string.Empty;
    public bool IsUnlimited { get; set; }
    public DateTime? ExpireDate { get; set; }
}
