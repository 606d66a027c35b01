using SelriZa.UI.Models.Mtk;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkDaLoaderProfileService, the program's implementation.</summary>
public interface IMtkDaLoaderProfileService
{
    string LoaderFolder { get; }
    string ProfilesPath { get; }
    IReadOnlyList<MtkDaLoaderProfile> LoadProfiles();
    void SaveProfiles(IEnumerable<MtkDaLoaderProfile> profiles);
    MtkDaLoaderProfile CreateProfileFromFile(string filePath);
}
