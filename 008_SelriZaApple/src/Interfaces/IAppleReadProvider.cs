/*
 * A named source of device data with four cancellable reads. The basic info read takes no device
 * identifier, while the diagnostics, battery and storage reads each need a udid.
 */
using System.Threading;
using System.Threading.Tasks;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Interfaces
{
    public interface IAppleReadProvider
    {
        string ProviderName { get; }

        Task<AppleProviderReadResult> TryReadBasicInfoAsync(CancellationToken ct);
        Task<AppleProviderReadResult> TryReadDiagnosticsAsync(string udid, CancellationToken ct);
        Task<AppleProviderReadResult> TryReadBatteryAsync(string udid, CancellationToken ct);
        Task<AppleProviderReadResult> TryReadStorageAsync(string udid, CancellationToken ct);
    }
}
