namespace SelriZa.Core.Enums;

public enum StorageIdentityReadStatus
{
    Success,
    PartialSuccess,
    NotFound,
    PermissionDenied,
    Failed
}
