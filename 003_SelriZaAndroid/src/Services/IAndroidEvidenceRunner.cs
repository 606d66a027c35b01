/*
 * Runs an argument list for a device serial under a timeout and cancellation token, returning an
 * AndroidAdbRead asynchronously.
 */
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public interface IAndroidEvidenceRunner
{
    Task<AndroidAdbRead> RunAsync(
        string serial,
        string id,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
