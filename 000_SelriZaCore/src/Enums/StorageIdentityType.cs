namespace SelriZa.Core.Enums;

public enum StorageIdentityType
{
    Unknown,
    Emmc,
    Ufs,
    Nvme
}
