/*
 * Runs the Windows built-in Chinese OCR on part of a PNG screenshot and returns text lines whose
 * word boxes are in the screenshot's own pixel coordinates. Read decodes the PNG, clips it to the
 * crop, upscales it by 1–3x and re-encodes it so a WinRT decoder can produce a SoftwareBitmap. It
 * then runs recognition synchronously. One lazily created engine is shared by all callers, and
 * recognition calls on it go through a lock.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace YysHelper.Core.Vision;

/// <summary>
/// Windows 系统自带的本地 OCR。中文模型随系统安装、直接调用、离线可用。
/// </summary>
/// <remarks>
/// 只用 "zh-Hans-CN" 引擎、不用 UserProfileLanguages：用户语言含日语时 OCR 会优先
/// 选日文模型，把汉字读成日文假名。识别前先放大——游戏对话字号很小，直接识别会丢失
/// 需要剧情判断的文本。
/// </remarks>
public static class WindowsOcrReader
{
    /// <summary>当前机器是否装了 Windows 中文 OCR 引擎（缺少语言包时为 false）。</summary>
    public static bool IsAvailable => Engine.Value != null;

    /// <summary>识别截图里 cropRegion 区域内的文本；不可用或识别失败时返回空列表。</summary>
    public static IReadOnlyList<OcrTextLine> Read(byte[] png, Rectangle? cropRegion = null, int scale = 2)
    {
        // Reading Engine.Value here is what creates the engine on the first call.
        if (png.Length == 0 || Engine.Value == null)
        {
            return Array.Empty<OcrTextLine>();
        }

        try
        {
            using var source = new Bitmap(new MemoryStream(png));
            var bounds = new Rectangle(0, 0, source.Width, source.Height);
            if (cropRegion is { } crop)
            {
                // A crop that lies partly outside the image is clipped to it, and one with no
                // overlap becomes an empty rectangle that the size check rejects.
                bounds = Rectangle.Intersect(bounds, crop);
            }

            if (bounds.Width < 8 || bounds.Height < 8)
            {
                return Array.Empty<OcrTextLine>();
            }

            // Out-of-range scales are pulled into range, so 0 becomes 1 and 5 becomes 3.
            var factor = Math.Clamp(scale, 1, 3);
            using var scaled = new Bitmap(bounds.Width * factor, bounds.Height * factor, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(scaled))
            {
                // 放大时用高质量双三次插值。
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // Only the bounds area of the source is drawn, stretched to fill the whole
                // enlarged canvas.
                graphics.DrawImage(source, new Rectangle(0, 0, scaled.Width, scaled.Height), bounds, GraphicsUnit.Pixel);
            }

            using var stream = new MemoryStream();
            scaled.Save(stream, ImageFormat.Png);
            // The stream is rewound so the decoder reads the PNG from its start.
            stream.Position = 0;

            using var randomAccess = stream.AsRandomAccessStream();
            var decoder = BitmapDecoder.CreateAsync(randomAccess).AsTask().GetAwaiter().GetResult();
            using var software = decoder.GetSoftwareBitmapAsync().AsTask().GetAwaiter().GetResult();

            OcrResult result;
            // Recognition calls on the shared engine run one at a time.
            lock (EngineGate)
            {
                result = Engine.Value.RecognizeAsync(software).AsTask().GetAwaiter().GetResult();
            }

            var lines = new List<OcrTextLine>();
            foreach (var line in result.Lines)
            {
                var words = new List<OcrTextWord>();
                foreach (var word in line.Words)
                {
                    var rect = word.BoundingRect;
                    // Boxes are mapped back by dividing by the factor and adding the crop offset,
                    // so with factor 2, bounds.X 100 and rect.X 40, X is 120.
                    words.Add(new OcrTextWord(
                        word.Text ?? "",
                        bounds.X + rect.X / factor,
                        bounds.Y + rect.Y / factor,
                        rect.Width / factor,
                        rect.Height / factor));
                }

                // A line's box comes from its words, so a line with no words is dropped.
                if (words.Count == 0)
                {
                    continue;
                }

                // The line box is the union of its word boxes.
                var lineX = words.Min(word => word.X);
                var lineY = words.Min(word => word.Y);
                var lineRight = words.Max(word => word.X + word.Width);
                var lineBottom = words.Max(word => word.Y + word.Height);
                // All whitespace, including the spaces between words, is removed from the line
                // text.
                var text = new string((line.Text ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
                lines.Add(new OcrTextLine(text, lineX, lineY, lineRight - lineX, lineBottom - lineY, words));
            }

            return lines;
        }
        catch
        {
            // OCR 后端（语言包/系统组件）异常不应拖垮识别循环，按"无文本"处理。
            // CA1031：这里是平台边界，吞掉异常是预期行为。
            return Array.Empty<OcrTextLine>();
        }
    }

    private static OcrEngine? CreateEngine()
    {
        try
        {
            return OcrEngine.TryCreateFromLanguage(new Language("zh-Hans-CN"));
        }
        catch
        {
            // CA1031：平台边界，拿不到引擎就当不可用。
            return null;
        }
    }

    /// <summary>
    /// Lazy runs CreateEngine at most once, so a null result is kept and never retried.
    /// </summary>
    private static readonly Lazy<OcrEngine?> Engine = new(CreateEngine);
    private static readonly object EngineGate = new();
}
