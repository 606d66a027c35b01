namespace SelriZa.UI.Models;

public class LoginRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ProgramName { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
}
