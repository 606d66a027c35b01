using SelriZa.UI.Models.Samsung;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungFirmwareAnalyzerService, the program's implementation.</summary>
public interface ISamsungFirmwareAnalyzerService
{
    SamsungFirmwareValidationResult AnalyzeFolder(string folderPath);
    SamsungFirmwareValidationResult AnalyzeFiles(IEnumerable<string> filePaths);
}
