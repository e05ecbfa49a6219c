// Stand-in for the host platform the plug-ins run on (not that platform): image helpers the mobile screens use for handwritten signatures.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Kingdee.BOS.Util
{
    public enum CompressImageType { None, Signature }

    public static partial class ImageUtil
    {
        public static bool IsHtmlBase64Image(string text)
        {
            return text != null && text.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && text.Contains(";base64,");
        }

        public static string CompressImage(string base64, int width, int height, CompressImageType type, int quality = 80, int minSizeKb = 0)
        {
            if (string.IsNullOrEmpty(base64)) return base64;
            return Convert.ToBase64String(CompressImage(Convert.FromBase64String(base64), width, height, type, quality, minSizeKb));
        }

        // Scales the picture down to the width (0 = as it is) and stores it as PNG; what is no picture comes back as it is.
        public static byte[] CompressImage(byte[] data, int width, int height, CompressImageType type, int quality = 80, int minSizeKb = 0, bool keepRatio = true, bool toJpeg = false)
        {
            if (data == null || data.Length == 0) return data;
            try
            {
                using (var source = Image.FromStream(new MemoryStream(data)))
                {
                    int w = width > 0 && width < source.Width ? width : source.Width;
                    int h = height > 0 ? height : Math.Max(1, source.Height * w / source.Width);
                    using (var image = new Bitmap(source, w, h))
                    using (var target = new MemoryStream())
                    {
                        image.Save(target, ImageFormat.Png);
                        return target.ToArray();
                    }
                }
            }
            catch (ArgumentException)
            {
                return data;
            }
        }
    }
}
