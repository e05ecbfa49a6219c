// Stand-in for the host platform the plug-ins run on (not that platform): the file server's settings and thumbnails.
using System;
using System.IO;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.FileServer.ProxyService;
using Store = Kingdee.BOS.ServiceHelper.PlatformStore;

namespace Kingdee.BOS.ServiceHelper.FileServer
{
    // Settings from the store's system parameters "FileServer": StorageType (0 = in the database, else the
    // file server) and WhiteList (allowed extensions, comma separated; none = all).
    public static partial class FileServerHelper
    {
        public static int GetFileStorgaeType(Context ctx)
        {
            object type;
            return Store.SystemParameterGroup("FileServer").TryGetValue("StorageType", out type) ? Convert.ToInt32(type) : 0;
        }

        public static FileServiceResult ValidateWhiteList(Context ctx, string fileName)
        {
            object list;
            var ext = Path.GetExtension(fileName ?? "").TrimStart('.');
            if (!Store.SystemParameterGroup("FileServer").TryGetValue("WhiteList", out list) || list == null
                || Convert.ToString(list).Split(',').Any(e => string.Equals(e.Trim().TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase)))
            {
                return new FileServiceResult { Success = true };
            }
            return new FileServiceResult { Success = false, Message = "不允许上传此类型的文件：" + fileName };
        }

        public static void SaveNailInfo(Context ctx, NailFileInfo nail)
        {
            FormHost.Record($"FileServerHelper.SaveNailInfo({nail.ThumbnailId}, {nail.ThumbnailSizeArg})");
            Directory.CreateDirectory(UpDownloadService.Folder);
            File.WriteAllBytes(Path.Combine(UpDownloadService.Folder, nail.ThumbnailId), nail.ThumbnailContent ?? new byte[0]);
        }
    }
}
