namespace SelriZa.Core.Enums;

public enum DevicePlatform
{
    Unknown,
    Android,
    Apple,
    Ios
}
