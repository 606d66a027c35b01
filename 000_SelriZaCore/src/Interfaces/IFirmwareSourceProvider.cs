using SelriZa.Core.Models;

namespace SelriZa.Core.Interfaces;

/// <summary>Marka ve model sorgusuyla firmware paketi arayan kaynak.</summary>
public interface IFirmwareSourceProvider
{
    string Name { get; }

    IReadOnlyList<string> SupportedBrands { get; }

    Task<IReadOnlyList<FirmwareSearchResult>> SearchAsync(string brand, string query, CancellationToken cancellationToken);
}
