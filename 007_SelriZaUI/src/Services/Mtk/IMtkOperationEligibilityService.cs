using SelriZa.UI.Models.Mtk;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkOperationEligibilityService, the program's implementation.</summary>
public interface IMtkOperationEligibilityService
{
    MtkOperationEligibilityResult Evaluate(MtkOperationType operationType, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineStatus engineStatus, MtkEngineProfile? engineProfile, MtkSafetyCheckResult safetyGate, MtkCertificationResult certificationResult, MtkDaLoaderMatchResult? loaderMatch = null);
}
