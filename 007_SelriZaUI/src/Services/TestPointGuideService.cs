using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

/// <summary>The TestPoint guide, read from Data/TestPointGuide.json and filtered by brand, model and keyword.</summary>
public sealed class TestPointGuideService
{
    public async Task<IEnumerable<IspPinoutGuideEntry>> SearchAsync(string? brand, string? model, string? keyword, CancellationToken cancellationToken)
    {
        var entries = await GuideDataFile.LoadAsync<IspPinoutGuideEntry>("TestPointGuide.json", cancellationToken);
        return entries.Where(x => GuideDataFile.Matches(x.Brand, brand) && GuideDataFile.Matches(x.Model, model) && (GuideDataFile.Matches(x.Title, keyword) || GuideDataFile.Matches(x.Model, keyword)));
    }
}
