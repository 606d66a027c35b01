/*
 * Carries a password change outcome, read from the panel's JSON or built locally on failure.
 */
namespace SelriZa.UI.Services;

public class PasswordChangeResult
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? Message { get; set; }
}
