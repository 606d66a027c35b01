/*
 * Carries a validation outcome as a success flag, a code and a message, built through the Ok and
 * Fail factories.
 */
namespace SelriZa.SamsungFlashEngine;

internal sealed class EngineValidationResult
{
    public bool Success { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Separate from Message. Neither factory fills it, so any details are added by callers
    /// afterward.
    /// </summary>
    public List<string> Messages { get; } = [];

    public static EngineValidationResult Ok(string message)
        => new()
        {
            Success = true,
            Code = "VALIDATION_OK",
            Message = message,
        };

    public static EngineValidationResult Fail(string code, string message)
        => new()
        {
            Success = false,
            Code = code,
            Message = message,
        };
}
