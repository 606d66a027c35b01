using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

/// <summary>The IspPinout guide, read from Data/IspPinoutGuide.json and filtered by brand, model and keyword.</summary>
public sealed class IspPinoutGuideService
{
    public async Task<IEnumerable<IspPinoutGuideEntry>> SearchAsync(string? brand, string? model, string? keyword, CancellationToken cancellationToken)
    {
        var entries = await GuideDataFile.LoadAsync<IspPinoutGuideEntry>("IspPinoutGuide.json", cancellationToken);
        return entries.Where(x => GuideDataFile.Matches(x.Brand, brand) && GuideDataFile.Matches(x.Model, model) && (GuideDataFile.Matches(x.Title, keyword) || GuideDataFile.Matches(x.Model, keyword)));
    }
}
