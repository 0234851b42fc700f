using System.Drawing;
using System.Runtime.InteropServices;

namespace YysHelper.Core.Vision;

/// <summary>
/// PNG 的灰度解码，供 OCR 结果缓存的指纹使用。
/// </summary>
internal static class PngGray
{
    public static (byte[] Gray, int Width, int Height) Decode(byte[] png)
    {
        // 先画到 Format32bppArgb 位图上再锁定读取，统一像素格式
        using var stream = new MemoryStream(png, writable: false);
        using var source = new Bitmap(stream);
        var width = source.Width;
        var height = source.Height;
        using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.PageUnit = GraphicsUnit.Pixel;
            graphics.DrawImage(source, new Rectangle(0, 0, width, height), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
        }

        var whole = new Rectangle(0, 0, width, height);
        var data = bitmap.LockBits(whole, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var stride = Math.Abs(data.Stride);
            var raw = new byte[stride * height];
            Marshal.Copy(data.Scan0, raw, 0, raw.Length);
            var gray = new byte[width * height];
            var negative = data.Stride < 0;
            for (var row = 0; row < height; row++)
            {
                var src = (negative ? height - 1 - row : row) * stride;
                var dst = row * width;
                for (var col = 0; col < width; col++)
                {
                    var px = src + col * 4;
                    var blue = raw[px];
                    var green = raw[px + 1];
                    var red = raw[px + 2];
                    gray[dst + col] = (byte)((blue * 114 + green * 587 + red * 299) / 1000);
                }
            }

            return (gray, width, height);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
