using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

/// <summary>The Xiaomi RSA/test-point guide list, read from Data/XiaomiRsaGuide.json.</summary>
public sealed class XiaomiRsaGuideService
{
    public async Task<IReadOnlyList<XiaomiRsaGuideEntry>> GetEntriesAsync(CancellationToken cancellationToken)
        => await GuideDataFile.LoadAsync<XiaomiRsaGuideEntry>("XiaomiRsaGuide.json", cancellationToken);
}
