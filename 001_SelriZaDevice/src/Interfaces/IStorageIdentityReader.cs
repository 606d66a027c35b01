using SelriZa.Core.Models;

namespace SelriZa.Device.Interfaces;

/// <summary>
/// Android cihazdan depolama kimliğini okuyan servis sözleşmesi.
/// </summary>
public interface IStorageIdentityReader
{
    /// <summary>
    /// A null or empty deviceId selects the first connected adb device instead.
    /// </summary>
    Task<StorageIdentityResult> ReadAsync(
        string? deviceId = "",
        CancellationToken cancellationToken = default);
}
