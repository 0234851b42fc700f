/*
 * Finds rows of six evenly spaced star slots in a PNG screenshot and reports how many of them are
 * lit. Detect decodes the image, crops it to the optional region and redraws it as 24-bit RGB.
 * BuildMask marks red and orange pixels, FindComponents groups them into star-sized blobs, and
 * Detect clusters the blobs into horizontal lines by their vertical centers. Each line with a
 * plausible span and spacing goes to CountFilledSlots, which samples six positions starting at the
 * first blob's center and stepping by the median pitch. Coordinates are shifted back to the full
 * image by the crop offset.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace YysHelper.Core.Vision;

/// <summary>
/// Bounds and both centers are in full-image pixels; CenterX is the leftmost detected star rather
/// than the middle of the row, and FilledCount ranges from 0 to 6.
/// </summary>
public sealed record StarRow(Rectangle Bounds, int FilledCount, double Pitch, double CenterX, double CenterY);

/// <summary>
/// 星级行识别器。
///
/// 星级采用固定排布：六个星位等距横排，已激活星位为红/橙色，其余星位灰暗。
/// 本检测器寻找星级行的几何结构：匹配星色、按水平间距聚类、再用填充判别确认星位。
/// </summary>
public static class StarRowDetector
{
    /// <summary>
    /// Returns rows sorted top to bottom; an empty array, a crop smaller than 16 pixels on either
    /// side, no star-colored blobs, or any thrown exception all give an empty result.
    /// </summary>
    public static IReadOnlyList<StarRow> Detect(byte[] png, Rectangle? region = null)
    {
        if (png.Length == 0) return Array.Empty<StarRow>();
        try
        {
            using var source = new Bitmap(new MemoryStream(png));
            var roi = new Rectangle(0, 0, source.Width, source.Height);
            // The requested region is clipped to the image, so a region partly outside is trimmed,
            // and one fully outside becomes empty and is rejected by the size check below.
            if (region is { } requested)
                roi = Rectangle.Intersect(roi, requested);
            if (roi.Width < 16 || roi.Height < 16) return Array.Empty<StarRow>();

            // Copying into a fresh 24bpp bitmap fixes the blue, green, red byte layout BuildMask
            // reads and makes crop coordinates start at zero.
            using var bitmap = new Bitmap(roi.Width, roi.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height), roi, GraphicsUnit.Pixel);

            var mask = BuildMask(bitmap, out var stride, out var data);
            if (mask is null) return Array.Empty<StarRow>();
            var components = FindComponents(mask, bitmap.Width, bitmap.Height);
            if (components.Count == 0) return Array.Empty<StarRow>();

            var medianHeight = Median(components.Select(item => item.Height).ToList());
            // Blobs whose vertical centers differ by at most this amount share a line; a median
            // height of 16 gives max(4, 9.6) = 9.6 pixels.
            var tolerance = Math.Max(4.0, medianHeight * 0.6);
            var lines = new List<List<Rectangle>>();
            foreach (var component in components.OrderBy(item => item.Top))
            {
                var center = component.Top + component.Height / 2.0;
                // Each blob joins the first line whose running average center is close enough,
                // otherwise it starts a new line; sorting by Top makes lines form from the top
                // down.
                var line = lines.FirstOrDefault(group => Math.Abs(group.Average(item => item.Top + item.Height / 2.0) - center) <= tolerance);
                if (line is null) lines.Add(new List<Rectangle> { component });
                else line.Add(component);
            }

            var rows = new List<StarRow>();
            foreach (var line in lines)
            {
                // Fewer than three blobs leave too few gaps for a usable pitch.
                if (line.Count < 3) continue;
                line.Sort((left, right) => left.Left.CompareTo(right.Left));
                var left = line.Min(item => item.Left);
                var right = line.Max(item => item.Right);
                // A line wider than twelve median star heights is too long to be one six-slot row.
                if (right - left > medianHeight * 12) continue;

                var centers = line.Select(item => item.Left + item.Width / 2.0).OrderBy(value => value).ToList();
                var gaps = new List<double>();
                for (var i = 1; i < centers.Count; i++) gaps.Add(centers[i] - centers[i - 1]);
                // The median gap tolerates a missing star: centers 10, 28, 46 and 82 give gaps 18,
                // 18 and 36, so the pitch is 18.
                var pitch = Median(gaps);
                if (pitch < 4 || pitch > medianHeight * 2) continue;

                var firstCenter = centers[0];
                var lineCenterY = line.Average(item => item.Top + item.Height / 2.0);
                // Slot sampling starts at the leftmost blob, so the row is taken to begin at a
                // detected star.
                var filled = CountFilledSlots(bitmap, firstCenter, lineCenterY, pitch);
                // 六个星位始终按固定等距排布。
                var expandedLeft = (int)Math.Round(firstCenter - pitch / 2.0);
                // Bounds extend half a pitch beyond the first and sixth slot centers; a first
                // center of 20 and a pitch of 18 give left 11 and right 119.
                var expandedRight = (int)Math.Round(firstCenter + pitch * 5.5);
                var top = line.Min(item => item.Top);
                var bottom = line.Max(item => item.Bottom);
                var bounds = new Rectangle(roi.X + expandedLeft, roi.Y + top, Math.Max(1, expandedRight - expandedLeft), Math.Max(1, bottom - top));
                rows.Add(new StarRow(bounds, filled, pitch, roi.X + firstCenter, roi.Y + lineCenterY));
            }
            return rows.OrderBy(row => row.Bounds.Top).ToList();
        }
        catch { return Array.Empty<StarRow>(); }
    }

    private static byte[]? BuildMask(Bitmap bitmap, out int stride, out byte[] data)
    {
        stride = 0;
        data = Array.Empty<byte>();
        try
        {
            var bounds = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Rows may be padded, so stride can exceed width times three, and offsets below are
            // computed from stride.
            var bits = bitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                stride = bits.Stride;
                data = new byte[stride * bitmap.Height];
                Marshal.Copy(bits.Scan0, data, 0, data.Length);
            }
            finally { bitmap.UnlockBits(bits); }

            var mask = new byte[bitmap.Width * bitmap.Height];
            for (var y = 0; y < bitmap.Height; y++)
            {
                var row = y * stride;
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var offset = row + x * 3;
                    var blue = data[offset];
                    var green = data[offset + 1];
                    var red = data[offset + 2];
                    // A pixel is star colored when it is strongly red, with moderate green and
                    // little blue; for example, (220, 120, 40) passes because red minus blue is
                    // 180 and red minus green is 100.
                    var star = red >= 165 && green is >= 55 and <= 205 && blue <= 120 && red - blue >= 70 && red - green >= 28;
                    if (star) mask[y * bitmap.Width + x] = 1;
                }
            }
            return mask;
        }
        catch { return null; }
    }

    private static List<Rectangle> FindComponents(byte[] mask, int width, int height)
    {
        var visited = new bool[mask.Length];
        var queue = new Queue<int>();
        var components = new List<Rectangle>();
        // Four-neighbour steps in the flat index, where a vertical step moves by a whole row.
        var offsets = new[] { -1, 1, -width, width };

        for (var start = 0; start < mask.Length; start++)
        {
            // Each unvisited set pixel seeds one breadth-first fill, so every pixel is enqueued at
            // most once.
            if (mask[start] == 0 || visited[start]) continue;
            var count = 0;
            var minX = start % width;
            var maxX = minX;
            var minY = start / width;
            var maxY = minY;
            visited[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                count++;
                var x = item % width;
                var y = item / width;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                foreach (var offset in offsets)
                {
                    var next = item + offset;
                    // Range checks on the flat index stop steps above the first row or below the
                    // last row.
                    if (next < 0 || next >= mask.Length || visited[next] || mask[next] == 0) continue;
                    // 左右相邻必须在同一行，避免越过行尾绕回到另一行。
                    if (Math.Abs((next % width) - x) > 1) continue;
                    visited[next] = true;
                    queue.Enqueue(next);
                }
            }
            var componentWidth = maxX - minX + 1;
            var componentHeight = maxY - minY + 1;
            // Only blobs with a star-like area (60 to 900 pixels) and box size (8 to 22 wide, 10
            // to 24 tall) are kept; the rest are dropped but stay marked as visited.
            if (count >= 60 && count <= 900 && componentWidth >= 8 && componentWidth <= 22 && componentHeight >= 10 && componentHeight <= 24) components.Add(new Rectangle(minX, minY, componentWidth, componentHeight));
        }
        return components;
    }

    /// <summary>在等距槽位上计数。六个槽位按固定间距排布；槽位中暗红或灰色为未填充，明亮金色/红色为已填充。</summary>
    private static int CountFilledSlots(Bitmap bitmap, double firstCenter, double centerY, double pitch)
    {
        var filled = 0;
        for (var slot = 0; slot < 6; slot++)
        {
            // Slot centers are projected from the first star in whole pitches, so they fall on
            // positions even where no blob was found.
            var x = (int)Math.Round(firstCenter + pitch * slot);
            var y = (int)Math.Round(centerY);
            var red = 0;
            var green = 0;
            var blue = 0;
            var samples = 0;
            for (var dy = -3; dy <= 3; dy++)
            for (var dx = -3; dx <= 3; dx++)
            {
                var sx = x + dx;
                var sy = y + dy;
                // The 7 by 7 window is clipped at the image edges, so slots near a border average
                // fewer samples.
                if (sx < 0 || sy < 0 || sx >= bitmap.Width || sy >= bitmap.Height) continue;
                var pixel = bitmap.GetPixel(sx, sy);
                // Pixels bright in all three channels and near-black pixels are skipped, so the
                // average reflects the colored body of the slot.
                if (pixel.R <= 225 || pixel.G <= 225 || pixel.B <= 225)
                {
                    if (pixel.R < 60 && pixel.G < 60 && pixel.B < 60) continue;
                    red += pixel.R;
                    green += pixel.G;
                    blue += pixel.B;
                    samples++;
                }
            }
            if (samples == 0) continue;
            // Integer division truncates each channel average.
            var average = (R: red / samples, G: green / samples, B: blue / samples);
            var brightness = Math.Max(average.R, Math.Max(average.G, average.B));
            var darkness = Math.Min(average.R, Math.Min(average.G, average.B));
            var chroma = brightness - darkness;
            // 饱和且偏红的槽位为激活星位；暗红灰是未激活星位。
            if (chroma >= 60 && average.R > average.G && average.R > average.B) filled++;
        }
        return filled;
    }

    private static double Median(List<double> values)
    {
        // An empty list yields 0 instead of throwing.
        if (values.Count == 0) return 0;
        // Sorts the caller's list in place; an even count averages the two middle values, so [3,
        // 5, 7, 9] gives 6.
        values.Sort();
        var midpoint = values.Count / 2;
        return values.Count % 2 == 0 ? (values[midpoint - 1] + values[midpoint]) / 2 : values[midpoint];
    }

    /// <summary>
    /// Converts to doubles so that both overloads share one median rule.
    /// </summary>
    private static double Median(List<int> values) => Median(values.Select(value => (double)value).ToList());
}
