using SelriZa.UI.Models.Mtk;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkEngineSettingsService, the program's implementation.</summary>
public interface IMtkEngineSettingsService
{
    MtkEngineSettings Load();
    void Save(MtkEngineSettings settings);
    void Reset();
}
