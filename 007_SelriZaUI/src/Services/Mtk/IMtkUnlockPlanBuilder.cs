using SelriZa.UI.Models.Mtk;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkUnlockPlanBuilder, the program's implementation.</summary>
public interface IMtkUnlockPlanBuilder
{
    MtkUnlockPlan Build(MtkOperationType operationType, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineStatus engineStatus);
}
