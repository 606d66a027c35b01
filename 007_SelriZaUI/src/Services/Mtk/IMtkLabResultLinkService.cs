using SelriZa.UI.Models.Mtk;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using System;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkLabResultLinkService, the program's implementation.</summary>
public interface IMtkLabResultLinkService
{
    MtkLabSupportPreview Link(MtkSupportProfile? profile, MtkDeviceInfo deviceInfo);
    IReadOnlyList<MtkLinkedLabSummary> LoadAllSummaries();
    bool TryOpenReport(string reportPath, out string message);
}
