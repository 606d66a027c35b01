namespace SelriZa.UI.Models.Mtk;

public class MtkEngineSettings
{
    public MtkDefaultMode MtkDefaultMode { get; set; } = new();
    public string MtkEngineProfilesPath { get; set; } = string.Empty;
    public bool MtkLoaderAllowManualOverride { get; set; }
    public bool MtkLoaderAutoSelectEnabled { get; set; }
    public bool MtkLoaderDownloadEnabled { get; set; }
    public string MtkLoaderLibraryPath { get; set; } = string.Empty;
    public bool MtkLoaderRemoteManifestEnabled { get; set; }
    public string MtkLoaderRemoteManifestUrl { get; set; } = string.Empty;
    public bool MtkLoaderRequireHashValidation { get; set; }
    public bool MtkLoaderRequireTrustedSource { get; set; }
    public int MtkOperationTimeoutSeconds { get; set; }
    public string MtkSelectedEngineProfile { get; set; } = string.Empty;
    public string MtkSupportMatrixPath { get; set; } = string.Empty;
}
