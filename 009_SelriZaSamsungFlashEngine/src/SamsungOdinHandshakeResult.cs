/*
 * Carries the outcome of the read-only handshake: pass flag, selected device, error value,
 * message, protocol label and a UTC creation time.
 */
namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinHandshakeResult
{
    public bool HandshakeOk { get; set; }

    public SamsungOdinDeviceInfo? Device { get; set; }

    public SamsungOdinProtocolError ErrorCode { get; set; }

    public string Message { get; set; } = string.Empty;

    public string ProtocolVersion { get; set; } = "read-only-preflight";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
