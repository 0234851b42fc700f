using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using YysHelper.Core.Device;

namespace YysHelper.Core.Vision;

/// <summary>
/// 检测「次数已达本日上限」等系统提示横幅。
/// 先按参考分辨率缩放区域，确认像深色横幅后再做文字识别并匹配关键词。
/// </summary>
public sealed class LimitToastDetector
{
    public static readonly double[] DefaultRegion = [290.0, 200.0, 700.0, 85.0];

    public static readonly string[] DefaultKeywords =
    [
        "次数已达本日上限",
        "该玩法次数已达",
        "请明天再来",
        "请明日再来",
        "次数已达上限",
        "今日次数已用完",
        "体力不足",
        "突破券不足",
        "御灵券不足",
    ];

    private readonly double[] _region;
    private readonly string[] _keywords;

    public LimitToastDetector(double[]? region = null, IEnumerable<string>? keywords = null)
    {
        _region = region is { Length: 4 } ? region : DefaultRegion;
        _keywords = (keywords ?? DefaultKeywords).Where(item => !string.IsNullOrWhiteSpace(item)).ToArray();
    }

    /// <summary>命中返回匹配到的关键词（用于日志诊断），否则 null。</summary>
    public string? Detect(byte[] png, int referenceWidth, int referenceHeight)
    {
        if (!PngSize.IsPng(png) || referenceWidth <= 0 || referenceHeight <= 0)
        {
            return null;
        }

        var size = PngSize.Read(png);
        var rect = ScaleRegion(size, referenceWidth, referenceHeight);
        if (rect.Width < 32 || rect.Height < 12 || !LooksLikeBanner(png, rect))
        {
            return null;
        }

        var lines = WindowsOcrReader.Read(png, rect, 2);
        foreach (var line in lines)
        {
            foreach (var keyword in _keywords)
            {
                if (line.Text.Contains(keyword, StringComparison.Ordinal))
                {
                    return keyword;
                }
            }
        }

        return null;
    }

    private Rectangle ScaleRegion(Size size, int referenceWidth, int referenceHeight)
    {
        var left = (int)Math.Round(_region[0] * size.Width / referenceWidth);
        var top = (int)Math.Round(_region[1] * size.Height / referenceHeight);
        var width = (int)Math.Round(_region[2] * size.Width / referenceWidth);
        var height = (int)Math.Round(_region[3] * size.Height / referenceHeight);
        var full = new Rectangle(0, 0, size.Width, size.Height);
        return Rectangle.Intersect(full, new Rectangle(left, top, width, height));
    }

    private static bool LooksLikeBanner(byte[] png, Rectangle rect)
    {
        try
        {
            using var source = new Bitmap(new MemoryStream(png));
            using var crop = source.Clone(rect, PixelFormat.Format32bppArgb);
            var data = crop.LockBits(new Rectangle(0, 0, crop.Width, crop.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var stride = Math.Abs(data.Stride);
                var buffer = new byte[stride * crop.Height];
                Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                long sum = 0;
                var bright = 0;
                var count = 0;
                for (var y = 0; y < crop.Height; y += 2)
                {
                    var row = y * stride;
                    for (var x = 0; x < crop.Width; x += 4)
                    {
                        var i = row + x * 4;
                        var lum = (buffer[i] * 114 + buffer[i + 1] * 587 + buffer[i + 2] * 299) / 1000;
                        sum += lum;
                        if (lum > 190)
                        {
                            bright++;
                        }

                        count++;
                    }
                }

                if (count == 0)
                {
                    return false;
                }

                // 深色横幅：平均偏暗且存在文字高光（亮像素占采样像素一定比例）
                var average = (double)sum / count;
                var brightRatio = (double)bright / count;
                return average < 110 && brightRatio >= 0.01 && brightRatio <= 0.5;
            }
            finally
            {
                crop.UnlockBits(data);
            }
        }
        catch
        {
            return false;
        }
    }
}
