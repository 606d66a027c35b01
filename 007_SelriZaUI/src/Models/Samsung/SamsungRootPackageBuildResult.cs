namespace SelriZa.UI.Models.Samsung;

/// <summary>
/// Root patch üretiminden sonra timestamped çıktı dosyalarının takibi.
/// </summary>
public sealed class SamsungRootPackageBuildResult
{
    /// <summary>Başarılı mı?</summary>
    public bool Success { get; set; }

    /// <summary>Durum mesajı.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Oluşturulan Root .tar.md5 paketinin tam yolu.</summary>
    public string OutputPackagePath { get; set; } = string.Empty;

    /// <summary>Oluşturulan workspace (extract/patch/package) dizini.</summary>
    public string WorkDirectory { get; set; } = string.Empty;

    /// <summary>Seçilen entry adı (ör. boot.img, init_boot.img, ap kökü).</summary>
    public string SelectedEntryName { get; set; } = string.Empty;

    /// <summary>Extract edilmiş imaj yolu.</summary>
    public string ExtractedImagePath { get; set; } = string.Empty;

    /// <summary>Patch edilmiş imaj yolu.</summary>
    public string PatchedImagePath { get; set; } = string.Empty;

    /// <summary>Patch işlemini yapan motor yolu.</summary>
    public string PatchEnginePath { get; set; } = string.Empty;

    /// <summary>Hedef model kodu (ör. SM-A165F).</summary>
    public string ModelCode { get; set; } = string.Empty;

    /// <summary>AP build kodu (ör. A165FXXS8FYCM).</summary>
    public string BuildCode { get; set; } = string.Empty;

    /// <summary>BL / CSC ve diğer adaylar (log için).</summary>
    public List<string> CandidateEntries { get; } = [];

    /// <summary>Patch sırasında verilen uyarılar.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>Hata mesajları.</summary>
    public List<string> Errors { get; } = [];
}
