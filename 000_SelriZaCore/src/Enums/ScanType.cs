namespace SelriZa.Core.Enums;

public enum ScanType
{
    Photo,
    Video
}
