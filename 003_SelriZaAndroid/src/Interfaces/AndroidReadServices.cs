/*
 * Declares the Android device operations: exporting and importing contacts and starting a hardware
 * test, each returning an OperationResult, plus photo, video and WhatsApp media listings returned
 * as FileItemInfo lists.
 */
using SelriZa.Core.Models;

namespace SelriZa.Android.Interfaces;

public interface IAndroidContactService
{
    OperationResult ExportContacts(DeviceInfo deviceInfo, string outputPath);
    OperationResult ImportContacts(DeviceInfo deviceInfo, string inputPath);
    OperationResult StartHardwareTest(DeviceInfo deviceInfo);
}

public interface IAndroidMediaService
{
    List<FileItemInfo> GetPhotoFiles(DeviceInfo deviceInfo);
    List<FileItemInfo> GetVideoFiles(DeviceInfo deviceInfo);
}

public interface IAndroidWhatsAppService
{
    List<FileItemInfo> GetWhatsAppMediaFiles(DeviceInfo deviceInfo);
}
