/*
 * Provides a firmware source that reports a fixed display name and brand list, but whose search
 * completes at once with an empty result list and ignores the brand, the query and the
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.Core.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.UI.Services.Firmware
{
    public class DummyFirmwareSourceProvider : IFirmwareSourceProvider
    {
        public string Name => "Dummy Provider";
        public IReadOnlyList<string> SupportedBrands { get; } = new[] { "Xiaomi", "Samsung", "Tecno", "Infinix", "General Mobile", "Other" };

        public Task<IReadOnlyList<FirmwareSearchResult>> SearchAsync(string brand, string query, CancellationToken cancellationToken)
        {
            return Task.FromResult<IReadOnlyList<FirmwareSearchResult>>(new List<FirmwareSearchResult>());
        }
    }
}
