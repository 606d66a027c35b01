using SelriZa.UI.Models.Mtk;
using System.IO;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkLoaderManifestService, the program's implementation.</summary>
public interface IMtkLoaderManifestService
{
    MtkAuthorizedLoaderManifest LoadLocalManifest(string manifestPath);
    MtkAuthorizedLoaderManifest LoadDefaultLocalManifest();
    MtkValidationResult ValidateManifest(MtkAuthorizedLoaderManifest manifest, string libraryPath);
}
