using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace YysHelper.Core.Vision;

/// <summary>
/// 按「区域+放大倍数」缓存同一帧的 OCR 结果，避免对未变化的画面重复识别。
/// 判等使用像素亮度指纹：只有确认是同一帧时才回放缓存，条目超过 TTL 即淘汰。
/// </summary>
public static class OcrFrameCache
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMilliseconds(1500);
    private const int ThumbWidth = 32;
    private const int ThumbHeight = 18;
    private const int MaxEntries = 8;
    private const double MaxMeanDiff = 0.5;   // 平均亮度差上限
    private const int MaxSingleDiff = 8;      // 单点差上限（抗锯齿抖动）
    private static readonly object Gate = new();
    private static readonly List<Entry> Entries = [];
    private static long _hits;
    private static long _misses;

    public static (long Hits, long Misses) Snapshot()
    {
        lock (Gate)
        {
            return (_hits, _misses);
        }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            Entries.Clear();
            _hits = 0;
            _misses = 0;
        }
    }

    /// <summary>整帧 32x18 下采样亮度指纹；解码失败返回 null。</summary>
    public static byte[]? BuildThumb(byte[] png)
    {
        try
        {
            var (gray, width, height) = PngGray.Decode(png);
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            var thumb = new byte[ThumbWidth * ThumbHeight];
            var offset = 0;
            for (var ty = 0; ty < ThumbHeight; ty++)
            {
                int y0 = ty * height / ThumbHeight;
                int y1 = Math.Max(y0 + 1, (ty + 1) * height / ThumbHeight);
                for (var tx = 0; tx < ThumbWidth; tx++)
                {
                    int x0 = tx * width / ThumbWidth;
                    int x1 = Math.Max(x0 + 1, (tx + 1) * width / ThumbWidth);
                    // 区块内隔点采样取均值：抗单像素噪声，又不读满整帧
                    int stepX = Math.Max(1, (x1 - x0) / 2);
                    int stepY = Math.Max(1, (y1 - y0) / 2);
                    long sum = 0;
                    var count = 0;
                    for (var y = y0; y < y1; y += stepY)
                    {
                        var row = y * width;
                        for (var x = x0; x < x1; x += stepX)
                        {
                            sum += gray[row + x];
                            count++;
                        }
                    }

                    thumb[offset++] = count == 0 ? (byte)0 : (byte)(sum / count);
                }
            }

            return thumb;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>区域内隔点采样的亮度指纹，用于缓存判等；解码失败返回 null。</summary>
    public static byte[]? BuildFingerprint(byte[] png, Rectangle? region)
    {
        try
        {
            var (gray, width, height) = PngGray.Decode(png);
            var rect = region ?? new Rectangle(0, 0, width, height);
            rect = Rectangle.Intersect(new Rectangle(0, 0, width, height), rect);
            if (rect.Width < 4 || rect.Height < 4)
            {
                return null;
            }

            // 隔一像素取样：指纹只用来判定「是不是同一帧」，精度足够且便宜
            var stride = (rect.Width + 1) / 2;
            var rows = (rect.Height + 1) / 2;
            var fingerprint = new byte[stride * rows];
            var offset = 0;
            for (var y = rect.Top; y < rect.Bottom; y += 2)
            {
                var row = y * width;
                for (var x = rect.Left; x < rect.Right; x += 2)
                {
                    fingerprint[offset++] = gray[row + x];
                }
            }

            return fingerprint;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>命中则返回 OCR 结果（调用方必须直接用，别再改它）。</summary>
    public static IReadOnlyList<OcrTextLine>? Lookup(string key, byte[] thumb)
    {
        lock (Gate)
        {
            TrimLocked();
            for (var i = 0; i < Entries.Count; i++)
            {
                var entry = Entries[i];
                if (!string.Equals(entry.Key, key, StringComparison.Ordinal) || !Similar(entry.Thumb, thumb))
                {
                    continue;
                }

                _hits++;
                if (i > 0)
                {
                    Entries.RemoveAt(i);
                    Entries.Insert(0, entry);
                }

                return entry.Lines;
            }

            _misses++;
            return null;
        }
    }

    public static void Store(string key, byte[] thumb, IReadOnlyList<OcrTextLine> lines)
    {
        lock (Gate)
        {
            TrimLocked();
            for (var i = Entries.Count - 1; i >= 0; i--)
            {
                if (string.Equals(Entries[i].Key, key, StringComparison.Ordinal) && Similar(Entries[i].Thumb, thumb))
                {
                    Entries.RemoveAt(i);
                }
            }

            Entries.Insert(0, new Entry(key, thumb, DateTime.UtcNow, lines));
            while (Entries.Count > MaxEntries)
            {
                Entries.RemoveAt(Entries.Count - 1);
            }
        }
    }

    private static void TrimLocked()
    {
        var now = DateTime.UtcNow;
        Entries.RemoveAll(entry => now - entry.Stamp > Ttl);
    }

    private static bool Similar(byte[] left, byte[] right)
    {
        if (left.Length != right.Length || left.Length == 0)
        {
            return false;
        }

        long totalDiff = 0;
        var maxDiff = 0;
        for (var i = 0; i < left.Length; i++)
        {
            var d = Math.Abs(left[i] - right[i]);
            totalDiff += d;
            if (d > maxDiff)
            {
                maxDiff = d;
            }
        }

        return (double)totalDiff / left.Length <= MaxMeanDiff && maxDiff <= MaxSingleDiff;
    }

    private sealed record Entry(string Key, byte[] Thumb, DateTime Stamp, IReadOnlyList<OcrTextLine> Lines);
}
