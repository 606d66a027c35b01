/*
 * Turns protocol error values and validator codes into the string codes and process exit codes
 * that the engine reports. ToCode and ToExitCode are parallel switches over the same enum, so
 * adding an error value means updating both. Any value that is not listed, including None, becomes
 * UNKNOWN_ERROR and exit code 99.
 */
namespace SelriZa.SamsungFlashEngine;

internal static class SamsungOdinErrorMapper
{
    public static string ToCode(SamsungOdinProtocolError error) => error switch
    {
        SamsungOdinProtocolError.DeviceNotFound => "DEVICE_NOT_FOUND",
        SamsungOdinProtocolError.MultipleDevicesFound => "MULTIPLE_DEVICES_FOUND",
        SamsungOdinProtocolError.DriverNotReady => "DRIVER_NOT_READY",
        SamsungOdinProtocolError.HandshakeFailed => "HANDSHAKE_FAILED",
        SamsungOdinProtocolError.SessionNotReady => "SESSION_NOT_READY",
        SamsungOdinProtocolError.FileNotReady => "FILE_NOT_READY",
        SamsungOdinProtocolError.ArchiveReadFailed => "ARCHIVE_READ_FAILED",
        SamsungOdinProtocolError.TransferNotAllowed => "TRANSFER_NOT_ALLOWED",
        SamsungOdinProtocolError.ProtocolTimeout => "PROTOCOL_TIMEOUT",
        SamsungOdinProtocolError.UnsupportedDevice => "UNSUPPORTED_DEVICE",
        SamsungOdinProtocolError.UsbDisconnected => "USB_DISCONNECTED",
        SamsungOdinProtocolError.DeviceRejected => "DEVICE_REJECTED",
        SamsungOdinProtocolError.WriteFailed => "WRITE_FAILED",
        SamsungOdinProtocolError.WriteDisabled => "WRITE_DISABLED",
        _ => "UNKNOWN_ERROR"
    };

    /// <summary>
    /// Exit codes group errors by cause: 2 for input files, 20 for blocked or disabled transfers,
    /// 30 for device discovery, 40 for session and protocol failures, and 50 for USB or device-side
    /// write failures. For example, HandshakeFailed gives 40 and WriteFailed gives 50.
    /// </summary>
    public static int ToExitCode(SamsungOdinProtocolError error) => error switch
    {
        SamsungOdinProtocolError.DeviceNotFound => 30,
        SamsungOdinProtocolError.MultipleDevicesFound => 30,
        SamsungOdinProtocolError.DriverNotReady => 30,
        SamsungOdinProtocolError.SessionNotReady => 40,
        SamsungOdinProtocolError.FileNotReady => 2,
        SamsungOdinProtocolError.ArchiveReadFailed => 2,
        SamsungOdinProtocolError.TransferNotAllowed => 20,
        SamsungOdinProtocolError.ProtocolTimeout => 40,
        SamsungOdinProtocolError.HandshakeFailed => 40,
        SamsungOdinProtocolError.UnsupportedDevice => 40,
        SamsungOdinProtocolError.UsbDisconnected => 50,
        SamsungOdinProtocolError.DeviceRejected => 50,
        SamsungOdinProtocolError.WriteFailed => 50,
        SamsungOdinProtocolError.WriteDisabled => 20,
        _ => 99
    };

    /// <summary>
    /// Arms are tried in order, so the risky-option codes collapse to UNSUPPORTED_SCOPE before the
    /// suffix checks run. "AP_UNREADABLE" or "BL_EMPTY" become FILE_NOT_READY, while the listed
    /// _MISSING codes and anything else pass through unchanged. Named arms compare exactly; suffix
    /// checks ignore case.
    /// </summary>
    public static string MapValidationCode(string code)
    {
        return code switch
        {
            "UNSUPPORTED_RISKY_OPTION" or "REPARTITION_NOT_DISABLED" or "NORMAL_CSC_BLOCKED" or "PIT_NOT_DISABLED" or "NAND_ERASE_NOT_DISABLED" => "UNSUPPORTED_SCOPE",
            "HOME_CSC_MISSING" or "BL_MISSING" or "AP_MISSING" or "CP_MISSING" => code,
            _ when code.EndsWith("_UNREADABLE", StringComparison.OrdinalIgnoreCase) => "FILE_NOT_READY",
            _ when code.EndsWith("_EMPTY", StringComparison.OrdinalIgnoreCase) => "FILE_NOT_READY",
            _ => code
        };
    }
}
