using SelriZa.UI.Models.Samsung;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungFirmwareArchiveAnalyzerService, the program's implementation.</summary>
public interface ISamsungFirmwareArchiveAnalyzerService
{
    Task<SamsungFirmwareArchiveAnalysis> AnalyzeAsync(SamsungFirmwareFile file, CancellationToken cancellationToken);
}
