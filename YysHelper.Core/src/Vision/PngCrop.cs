using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace YysHelper.Core.Vision;

public static class PngCrop
{
    public static byte[] Crop(byte[] png, Rectangle region)
    {
        if (png.Length == 0)
        {
            return [];
        }

        try
        {
            using var source = new Bitmap(new MemoryStream(png));
            var bounds = Rectangle.Intersect(new Rectangle(0, 0, source.Width, source.Height), region);
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return [];
            }

            using var cropped = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(cropped))
            {
                graphics.DrawImage(source, new Rectangle(0, 0, bounds.Width, bounds.Height), bounds, GraphicsUnit.Pixel);
            }

            using var stream = new MemoryStream();
            cropped.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        }
        catch
        {
            return [];
        }
    }
}
