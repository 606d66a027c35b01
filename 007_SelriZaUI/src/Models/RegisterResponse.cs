namespace SelriZa.UI.Models;

public class RegisterResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
