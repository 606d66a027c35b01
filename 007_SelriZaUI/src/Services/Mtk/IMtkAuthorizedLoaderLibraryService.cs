using SelriZa.UI.Models.Mtk;
using System.IO;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkAuthorizedLoaderLibraryService, the program's implementation.</summary>
public interface IMtkAuthorizedLoaderLibraryService
{
    string LibraryPath { get; }
    MtkAuthorizedLoaderLibrary ScanLibrary();
}
