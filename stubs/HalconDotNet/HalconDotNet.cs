// Stand-in for HALCON's .NET interface (HalconDotNet), a commercial machine-vision library that no registry serves.
// Only the operators and members that YysHelper.Core calls are here. They do the real work on gray images:
// images keep a rectangular domain, CreateNccModel takes its template from that domain, and FindNccModel is a
// coarse-to-fine normalized cross-correlation search whose reference point (the template's centre) lies in the
// searched image's domain. Angles are not searched (always 0).
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace HalconDotNet;

/// <summary>An iconic object: an image (channels + domain) or a region.</summary>
public sealed class HObject : IDisposable
{
    internal int Width, Height;
    internal byte[][] Channels = [];
    internal Rectangle Domain;
    private Pyramid? _pyramid;
    private HObject? _source;

    internal static HObject Image(int width, int height, byte[][] channels) =>
        new() { Width = width, Height = height, Channels = channels, Domain = new Rectangle(0, 0, width, height) };

    internal static HObject Region(Rectangle rect) => new() { Domain = rect };

    internal HObject WithDomain(Rectangle domain) =>
        new() { Width = Width, Height = Height, Channels = Channels, Domain = domain, _source = _source ?? this };

    internal Pyramid GetPyramid()
    {
        var owner = _source ?? this;
        lock (owner) return owner._pyramid ??= new Pyramid(Channels[0], Width, Height);
    }

    internal byte[] Gray => Channels.Length > 0 ? Channels[0] : throw new InvalidOperationException("对象不是图像");

    /// <summary>
    /// Dispose does nothing in this stub, whereas HALCON's HObject.Dispose releases the native
    /// iconic object at once.
    /// </summary>
    public void Dispose() { }
}

/// <summary>A tuple of control values (numbers, strings or handles).</summary>
public sealed class HTuple : IDisposable
{
    private readonly object[] _values;

    public HTuple(params object[] values) => _values = values;

    public int Length => _values.Length;
    public double D => Convert.ToDouble(First());
    public int I => Convert.ToInt32(First());
    public HTuple this[int index] => new(_values[index]);
    internal object First() => _values.Length > 0 ? _values[0] : throw new InvalidOperationException("空元组");

    public static implicit operator HTuple(double value) => new(value);
    public static implicit operator HTuple(int value) => new(value);
    public static implicit operator HTuple(string value) => new(value);

    public void Dispose() { }
}

internal sealed class NccModel(float[] pixels, int width, int height)
{
    public float[] Pixels { get; } = pixels;
    public int Width { get; } = width;
    public int Height { get; } = height;
    private readonly Dictionary<int, Level> _levels = [];

    public sealed record Level(float[] ZeroMean, int Width, int Height, double Norm);

    public Level At(int level)
    {
        lock (_levels)
        {
            if (_levels.TryGetValue(level, out var cached)) return cached;
            var (data, w, h) = (Pixels, Width, Height);
            for (var i = 0; i < level; i++) (data, w, h) = Pyramid.Half(data, w, h);
            var mean = data.Average();
            var zero = data.Select(value => value - mean).ToArray();
            var norm = Math.Sqrt(zero.Sum(value => (double)value * value));
            return _levels[level] = new Level(zero, w, h, norm);
        }
    }
}

/// <summary>Gray pyramid with integral images for the window statistics of the NCC.</summary>
internal sealed class Pyramid
{
    private readonly List<(float[] Data, int Width, int Height, double[] Sum, double[] SumSq)> _levels = [];

    public Pyramid(byte[] gray, int width, int height)
    {
        var data = gray.Select(value => (float)value).ToArray();
        Add(data, width, height);
        for (var i = 0; i < 5 && width >= 16 && height >= 16; i++)
        {
            (data, width, height) = Half(data, width, height);
            Add(data, width, height);
        }
    }

    public int Count => _levels.Count;
    public (int Width, int Height) Size(int level) => (_levels[level].Width, _levels[level].Height);

    public static (float[] Data, int Width, int Height) Half(float[] data, int width, int height)
    {
        int w = Math.Max(1, width / 2), h = Math.Max(1, height / 2);
        var result = new float[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                int x0 = Math.Min(2 * x, width - 1), x1 = Math.Min(2 * x + 1, width - 1);
                int y0 = Math.Min(2 * y, height - 1), y1 = Math.Min(2 * y + 1, height - 1);
                result[y * w + x] = (data[y0 * width + x0] + data[y0 * width + x1] + data[y1 * width + x0] + data[y1 * width + x1]) / 4f;
            }
        return (result, w, h);
    }

    private void Add(float[] data, int width, int height)
    {
        var sum = new double[(width + 1) * (height + 1)];
        var sumSq = new double[(width + 1) * (height + 1)];
        for (var y = 0; y < height; y++)
        {
            double row = 0, rowSq = 0;
            for (var x = 0; x < width; x++)
            {
                var v = data[y * width + x];
                row += v; rowSq += (double)v * v;
                sum[(y + 1) * (width + 1) + x + 1] = sum[y * (width + 1) + x + 1] + row;
                sumSq[(y + 1) * (width + 1) + x + 1] = sumSq[y * (width + 1) + x + 1] + rowSq;
            }
        }
        _levels.Add((data, width, height, sum, sumSq));
    }

    /// <summary>NCC of the template level with the window whose top-left corner is (x, y).</summary>
    public double Score(int level, NccModel.Level t, int x, int y)
    {
        var (data, width, _, sum, sumSq) = _levels[level];
        var stride = width + 1;
        double Window(double[] s) => s[(y + t.Height) * stride + x + t.Width] - s[y * stride + x + t.Width]
                                     - s[(y + t.Height) * stride + x] + s[y * stride + x];
        var n = t.Width * t.Height;
        var s1 = Window(sum);
        var variance = Window(sumSq) - s1 * s1 / n;
        if (variance <= 1e-6 || t.Norm <= 1e-6) return 0;
        double dot = 0;
        for (var ty = 0; ty < t.Height; ty++)
        {
            var row = (y + ty) * width + x;
            var trow = ty * t.Width;
            for (var tx = 0; tx < t.Width; tx++) dot += data[row + tx] * t.ZeroMean[trow + tx];
        }
        // Negative correlations are clamped to 0, so a match with inverted contrast scores 0 here
        // even when metric is ignore_global_polarity, for which HALCON also finds such matches.
        return Math.Clamp(dot / (Math.Sqrt(variance) * t.Norm), 0, 1);
    }
}

public static class HOperatorSet
{
    public static void GenImage1(out HObject image, string type, int width, int height, HTuple pointer)
    {
        // Only byte images are accepted here, whereas HALCON's gen_image1 also builds other pixel
        // types such as uint2 or real.
        if (type != "byte") throw new NotSupportedException("仅支持 byte 图像");
        var pixels = new byte[width * height];
        Marshal.Copy((IntPtr)pointer.First(), pixels, 0, pixels.Length);
        image = HObject.Image(width, height, [pixels]);
    }

    public static void GenImageGrayRamp(out HObject image, double alpha, double beta, double mean, int row, int column, int width, int height)
    {
        var pixels = new byte[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                pixels[y * width + x] = (byte)Math.Clamp(alpha * (y - row) + beta * (x - column) + mean, 0, 255);
        image = HObject.Image(width, height, [pixels]);
    }

    public static void ZoomImageFactor(HObject image, out HObject zoomed, double scaleWidth, double scaleHeight, string interpolation)
    {
        var width = Math.Max(1, (int)Math.Round(image.Width * scaleWidth));
        var height = Math.Max(1, (int)Math.Round(image.Height * scaleHeight));
        // The interpolation argument is ignored and every channel is resampled bilinearly, whereas
        // HALCON's zoom_image_factor honours modes such as nearest_neighbor or constant.
        var channels = image.Channels.Select(channel => Resize(channel, image.Width, image.Height, width, height)).ToArray();
        zoomed = HObject.Image(width, height, channels);
    }

    private static byte[] Resize(byte[] source, int width, int height, int newWidth, int newHeight)
    {
        var result = new byte[newWidth * newHeight];
        for (var y = 0; y < newHeight; y++)
        {
            var sy = Math.Clamp((y + 0.5) * height / newHeight - 0.5, 0, height - 1);
            int y0 = (int)sy, y1 = Math.Min(y0 + 1, height - 1);
            var fy = sy - y0;
            for (var x = 0; x < newWidth; x++)
            {
                var sx = Math.Clamp((x + 0.5) * width / newWidth - 0.5, 0, width - 1);
                int x0 = (int)sx, x1 = Math.Min(x0 + 1, width - 1);
                var fx = sx - x0;
                var top = source[y0 * width + x0] * (1 - fx) + source[y0 * width + x1] * fx;
                var bottom = source[y1 * width + x0] * (1 - fx) + source[y1 * width + x1] * fx;
                result[y * newWidth + x] = (byte)Math.Round(top * (1 - fy) + bottom * fy);
            }
        }
        return result;
    }

    public static void GenRectangle1(out HObject rectangle, double row1, double column1, double row2, double column2)
    {
        int x0 = (int)Math.Round(column1), y0 = (int)Math.Round(row1);
        rectangle = HObject.Region(new Rectangle(x0, y0, Math.Max(0, (int)Math.Round(column2) - x0 + 1), Math.Max(0, (int)Math.Round(row2) - y0 + 1)));
    }

    public static void ReduceDomain(HObject image, HObject region, out HObject reduced) =>
        reduced = image.WithDomain(Rectangle.Intersect(region.Domain, new Rectangle(0, 0, image.Width, image.Height)));

    public static void Threshold(HObject image, out HObject region, double minGray, double maxGray)
    {
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        var gray = image.Gray;
        for (var y = image.Domain.Top; y < image.Domain.Bottom; y++)
            for (var x = image.Domain.Left; x < image.Domain.Right; x++)
            {
                var v = gray[y * image.Width + x];
                if (v < minGray || v > maxGray) continue;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
        // 区域以外接矩形表示。
        region = HObject.Region(maxX < 0 ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1));
    }

    public static void Intensity(HObject regions, HObject image, out HTuple mean, out HTuple deviation)
    {
        var rect = Rectangle.Intersect(regions.Domain, image.Domain);
        double sum = 0, sumSq = 0;
        var n = rect.Width * rect.Height;
        for (var y = rect.Top; y < rect.Bottom; y++)
            for (var x = rect.Left; x < rect.Right; x++)
            {
                double v = image.Gray[y * image.Width + x];
                sum += v; sumSq += v * v;
            }
        var m = n == 0 ? 0 : sum / n;
        mean = new HTuple(m);
        deviation = new HTuple(n == 0 ? 0 : Math.Sqrt(Math.Max(0, sumSq / n - m * m)));
    }

    /// <summary>
    /// numLevels, the angle range and step, and metric are ignored: the model is only the domain's
    /// pixels. HALCON's create_ncc_model builds the model with the given number of levels over the
    /// given angle range and stores the metric for the search.
    /// </summary>
    public static void CreateNccModel(HObject template, HTuple numLevels, double angleStart, double angleExtent, HTuple angleStep, string metric, out HTuple modelId)
    {
        var rect = template.Domain;
        if (rect.Width < 3 || rect.Height < 3) throw new InvalidOperationException("模板区域太小");
        var pixels = new float[rect.Width * rect.Height];
        for (var y = 0; y < rect.Height; y++)
            for (var x = 0; x < rect.Width; x++)
                pixels[y * rect.Width + x] = template.Gray[(rect.Y + y) * template.Width + rect.X + x];
        modelId = new HTuple(new NccModel(pixels, rect.Width, rect.Height));
    }

    /// <summary>
    /// subPixel and numLevels are ignored. Positions are integer offsets plus the template's half
    /// size, and the pyramid depth follows the template size, unlike HALCON's find_ncc_model, which
    /// honours both arguments and can return subpixel positions.
    /// </summary>
    public static void FindNccModel(HObject image, HTuple modelId, double angleStart, double angleExtent, double minScore,
        int numMatches, double maxOverlap, string subPixel, int numLevels,
        out HTuple row, out HTuple column, out HTuple angle, out HTuple score)
    {
        var model = (NccModel)modelId.First();
        var pyramid = image.GetPyramid();
        var top = 0;
        while (top + 1 < pyramid.Count && Math.Min(model.Width, model.Height) >> (top + 1) >= 6) top++;

        // 最顶层穷举，保留局部最优候选。
        var t = model.At(top);
        var candidates = new List<(int X, int Y, double Score)>();
        foreach (var (x, y) in Positions(image, pyramid, top, t, null))
            candidates.Add((x, y, pyramid.Score(top, t, x, y)));
        // At most 24 coarse candidates survive here, so with numMatches 0 this stub can return
        // fewer matches than HALCON's find_ncc_model, which returns all matches above minScore.
        candidates = Suppress(candidates.OrderByDescending(item => item.Score), Math.Max(1, Math.Min(t.Width, t.Height) / 2), 24);

        // 逐层细化：每个候选在下一层的邻域内取最优。
        for (var level = top - 1; level >= 0; level--)
        {
            var lt = model.At(level);
            candidates = candidates.Select(candidate =>
            {
                var best = (X: -1, Y: -1, Score: -1.0);
                foreach (var (x, y) in Positions(image, pyramid, level, lt, (candidate.X * 2, candidate.Y * 2)))
                {
                    var s = pyramid.Score(level, lt, x, y);
                    if (s > best.Score) best = (x, y, s);
                }
                return best;
            }).Where(item => item.Score >= 0).ToList();
        }

        var found = new List<(int X, int Y, double Score)>();
        foreach (var candidate in candidates.OrderByDescending(item => item.Score))
        {
            if (candidate.Score < minScore) break;
            var box = new Rectangle(candidate.X, candidate.Y, model.Width, model.Height);
            if (found.Any(other => Overlap(box, new Rectangle(other.X, other.Y, model.Width, model.Height)) > maxOverlap)) continue;
            found.Add(candidate);
            if (numMatches > 0 && found.Count >= numMatches) break;
        }

        row = new HTuple(found.Select(item => (object)(item.Y + (model.Height - 1) / 2.0)).ToArray());
        column = new HTuple(found.Select(item => (object)(item.X + (model.Width - 1) / 2.0)).ToArray());
        angle = new HTuple(found.Select(_ => (object)0.0).ToArray());
        score = new HTuple(found.Select(item => (object)item.Score).ToArray());
    }

    /// <summary>Top-left positions at a level whose template centre lies in the domain (near a seed when given).</summary>
    private static IEnumerable<(int X, int Y)> Positions(HObject image, Pyramid pyramid, int level, NccModel.Level t, (int X, int Y)? seed)
    {
        var (width, height) = pyramid.Size(level);
        var scale = 1 << level;
        var domain = image.Domain;
        int minX = 0, maxX = width - t.Width, minY = 0, maxY = height - t.Height;
        // 参考点（模板中心）须落在图像定义域内。
        minX = Math.Max(minX, (int)Math.Ceiling(domain.Left / (double)scale - (t.Width - 1) / 2.0));
        maxX = Math.Min(maxX, (int)Math.Floor((domain.Right - 1) / (double)scale - (t.Width - 1) / 2.0));
        minY = Math.Max(minY, (int)Math.Ceiling(domain.Top / (double)scale - (t.Height - 1) / 2.0));
        maxY = Math.Min(maxY, (int)Math.Floor((domain.Bottom - 1) / (double)scale - (t.Height - 1) / 2.0));
        if (seed is { } s)
        {
            minX = Math.Max(minX, s.X - 2); maxX = Math.Min(maxX, s.X + 2);
            minY = Math.Max(minY, s.Y - 2); maxY = Math.Min(maxY, s.Y + 2);
        }
        for (var y = minY; y <= maxY; y++)
            for (var x = minX; x <= maxX; x++)
                yield return (x, y);
    }

    private static List<(int X, int Y, double Score)> Suppress(IEnumerable<(int X, int Y, double Score)> ordered, int distance, int max)
    {
        var kept = new List<(int X, int Y, double Score)>();
        foreach (var item in ordered)
        {
            if (kept.Any(other => Math.Abs(other.X - item.X) < distance && Math.Abs(other.Y - item.Y) < distance)) continue;
            kept.Add(item);
            if (kept.Count >= max) break;
        }
        return kept;
    }

    private static double Overlap(Rectangle a, Rectangle b)
    {
        var inter = Rectangle.Intersect(a, b);
        return inter.IsEmpty ? 0 : inter.Width * inter.Height / (double)(a.Width * a.Height);
    }

    public static void ReadImage(out HObject image, string fileName)
    {
        // A gray file still gives three channels here, or four with alpha, whereas HALCON's
        // read_image returns a one-channel image for a gray file.
        using var bitmap = new Bitmap(fileName);
        var alpha = Image.IsAlphaPixelFormat(bitmap.PixelFormat);
        int width = bitmap.Width, height = bitmap.Height;
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var raw = new byte[data.Stride * height];
        Marshal.Copy(data.Scan0, raw, 0, raw.Length);
        bitmap.UnlockBits(data);
        var channels = Enumerable.Range(0, alpha ? 4 : 3).Select(_ => new byte[width * height]).ToArray();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var p = y * data.Stride + x * 4;
                var i = y * width + x;
                channels[0][i] = raw[p + 2];
                channels[1][i] = raw[p + 1];
                channels[2][i] = raw[p];
                if (alpha) channels[3][i] = raw[p + 3];
            }
        image = HObject.Image(width, height, channels);
    }

    public static void CountChannels(HObject image, out HTuple channels) => channels = new HTuple(image.Channels.Length);

    public static void Decompose4(HObject image, out HObject red, out HObject green, out HObject blue, out HObject alpha)
    {
        red = HObject.Image(image.Width, image.Height, [image.Channels[0]]);
        green = HObject.Image(image.Width, image.Height, [image.Channels[1]]);
        blue = HObject.Image(image.Width, image.Height, [image.Channels[2]]);
        alpha = HObject.Image(image.Width, image.Height, [image.Channels[3]]);
    }

    public static void Compose3(HObject red, HObject green, HObject blue, out HObject image) =>
        image = HObject.Image(red.Width, red.Height, [red.Gray, green.Gray, blue.Gray]);

    public static void Rgb1ToGray(HObject image, out HObject gray)
    {
        var (r, g, b) = (image.Channels[0], image.Channels[1], image.Channels[2]);
        var pixels = new byte[r.Length];
        for (var i = 0; i < pixels.Length; i++) pixels[i] = (byte)Math.Round(0.299 * r[i] + 0.587 * g[i] + 0.114 * b[i]);
        gray = HObject.Image(image.Width, image.Height, [pixels]);
    }

    public static void GetImageSize(HObject image, out HTuple width, out HTuple height)
    {
        width = new HTuple(image.Width);
        height = new HTuple(image.Height);
    }
}
