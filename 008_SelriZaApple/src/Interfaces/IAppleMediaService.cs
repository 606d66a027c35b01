/*
 * Contract for listing the photo and video files found on a given device as file item records.
 */
using System.Collections.Generic;
using SelriZa.Core.Models;

namespace SelriZa.Apple.Interfaces
{
    public interface IAppleMediaService
    {
        List<FileItemInfo> GetPhotoFiles(DeviceInfo deviceInfo);
        List<FileItemInfo> GetVideoFiles(DeviceInfo deviceInfo);
    }
}
