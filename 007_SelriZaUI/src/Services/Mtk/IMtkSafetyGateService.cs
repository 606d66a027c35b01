using SelriZa.UI.Models.Mtk;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkSafetyGateService, the program's implementation.</summary>
public interface IMtkSafetyGateService
{
    MtkSafetyCheckResult BuildChecks(MtkOperationType operationType, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support);
    bool CanStart(MtkOperationType operationType, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineStatus engineStatus, MtkSafetyCheckResult checks, out string reason);
}
