using SelriZa.UI.Models.Mtk;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkDaLoaderMatchService, the program's implementation.</summary>
public interface IMtkDaLoaderMatchService
{
    MtkDaLoaderMatchResult Match(MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineProfile engineProfile, MtkOperationType operationType);
}
