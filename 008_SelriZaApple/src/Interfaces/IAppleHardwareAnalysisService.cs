/*
 * Contract for reading basic information from a connected Apple device and for producing a full
 * hardware analysis report, with both calls cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Interfaces
{
    public interface IAppleHardwareAnalysisService
    {
        Task<AppleDeviceInfoResult> ReadDeviceInfoAsync(CancellationToken cancellationToken);
        Task<AppleHardwareAnalysisReport> AnalyzeConnectedDeviceAsync(CancellationToken cancellationToken);
    }
}
