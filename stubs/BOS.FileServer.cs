// Stand-in for the host platform the plug-ins run on (not that platform): the file server (uploaded files kept in a folder, thumbnails, document types).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.FileServer.Core.Object.Enum;

namespace Kingdee.BOS.FileServer.Core
{
    public static partial class KeyConst
    {
        // The web site's folder for files the client uploads, relative to its physical path.
        public const string TEMPFILEPATH = "tempfilePath/";
    }
}

namespace Kingdee.BOS.FileServer.Core.Object
{
    public partial class TFileInfo
    {
        public string FileId { get; set; }
        public string FileName { get; set; }
        public Context CTX { get; set; }
        public bool Last { get; set; }
        public Stream Stream { get; set; }
    }

    public partial class NailFileInfo
    {
        public string ThumbnailId { get; set; }
        public byte[] ThumbnailContent { get; set; }
        public int MasterWidth { get; set; }
        public int MasterHeight { get; set; }
        public string ThumbnailSizeArg { get; set; }
    }

    public partial class FileServiceResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public partial class FileUploadResult : FileServiceResult
    {
        public string FileId { get; set; }
    }
}

namespace Kingdee.BOS.FileServer.Core.Object.Enum
{
    public enum DocumentType { Other, Image }
}

namespace Kingdee.BOS.FileServer.Core.Utils
{
    public static partial class DocumentTypeHelper
    {
        public static DocumentType GetDocumentType(string extName)
        {
            var ext = (extName ?? "").TrimStart('.').ToLowerInvariant();
            return Array.IndexOf(new[] { "jpg", "jpeg", "png", "gif", "bmp" }, ext) >= 0 ? DocumentType.Image : DocumentType.Other;
        }

        public static bool NeedConvertToNail(DocumentType type) { return type == DocumentType.Image; }
    }

    public static partial class ResizePicture
    {
        // Writes a thumbnail (at most 100 pixels wide) of the picture at source to target.
        public static void Convert(string source, string target, ref string sizeArg, ref int width, ref int height)
        {
            using (var image = Image.FromFile(source))
            {
                width = image.Width;
                height = image.Height;
                int w = Math.Min(100, width), h = Math.Max(1, height * w / Math.Max(1, width));
                using (var thumbnail = new Bitmap(image, w, h)) thumbnail.Save(target, ImageFormat.Png);
                sizeArg = w + "*" + h;
            }
        }
    }
}

namespace Kingdee.BOS.FileServer.ProxyService
{
    public partial class UpDownloadService
    {
        // The file server's store: one file a FileId.
        public static string Folder { get; set; } = Path.Combine(Path.GetTempPath(), "ApprovalHost.FileServer");

        // Chunks of one file come with the FileId the first chunk was given.
        public FileUploadResult UploadAttachment(TFileInfo file)
        {
            Directory.CreateDirectory(Folder);
            var fileId = string.IsNullOrEmpty(file.FileId) ? Guid.NewGuid().ToString("N") : file.FileId;
            using (var target = new FileStream(Path.Combine(Folder, fileId), FileMode.Append)) file.Stream.CopyTo(target);
            if (file.Last) FormHost.Record($"UpDownloadService.UploadAttachment({file.FileName}) -> {fileId}");
            return new FileUploadResult { Success = true, FileId = fileId };
        }
    }
}
