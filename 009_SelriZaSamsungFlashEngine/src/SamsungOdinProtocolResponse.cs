/*
 * Holds one write stage's reply as a success flag, code and message, set only during
 * initialization.
 */
namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinProtocolResponse
{
    public SamsungOdinWriteStage Stage { get; init; }

    public bool Success { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}
