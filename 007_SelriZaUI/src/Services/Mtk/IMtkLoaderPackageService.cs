using SelriZa.UI.Models.Mtk;
using SelriZa.UI.Services;
using System.Diagnostics;
using System.IO.Compression;
using System.IO;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkLoaderPackageService, the program's implementation.</summary>
public interface IMtkLoaderPackageService
{
    MtkLoaderPackageInfo ImportPackage(string packagePath, string libraryPath);
    string OpenLibraryFolder(string libraryPath);
}
