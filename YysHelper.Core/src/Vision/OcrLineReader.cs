using System.Collections.Generic;
using System.Drawing;

namespace YysHelper.Core.Vision;

/// <summary>
/// 区域 OCR：按三种放大倍数分别识别，结果去重合并，并按帧缓存。
/// </summary>
public static class OcrLineReader
{
    /// <summary>region=null 表示整图。</summary>
    public static IReadOnlyList<OcrTextLine> ReadMerged(byte[] png, Rectangle? region = null, bool bypassCache = false)
    {
        var merged = new List<OcrTextLine>();
        if (png.Length == 0 || !WindowsOcrReader.IsAvailable)
        {
            return merged;
        }

        var cacheKey = region is { } r ? $"{r.X},{r.Y},{r.Width},{r.Height}|1,2,3" : "full|1,2,3";
        var thumb = bypassCache ? null : OcrFrameCache.BuildFingerprint(png, region);
        if (thumb is not null)
        {
            var cached = OcrFrameCache.Lookup(cacheKey, thumb);
            if (cached is not null)
            {
                return cached;
            }
        }

        foreach (var scale in new[] { 1, 2, 3 })
        {
            foreach (var line in WindowsOcrReader.Read(png, region, scale))
            {
                if (!ContainsSameLine(merged, line))
                {
                    merged.Add(line);
                }
            }
        }

        if (!bypassCache && thumb is not null)
        {
            OcrFrameCache.Store(cacheKey, thumb, merged);
        }

        return merged;
    }

    public static bool Contains(IReadOnlyList<OcrTextLine> lines, string text)
    {
        foreach (var line in lines)
        {
            if (line.Text.Contains(text, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    public static OcrTextLine? Find(IReadOnlyList<OcrTextLine> lines, string text)
    {
        foreach (var line in lines)
        {
            if (line.Text.Contains(text, StringComparison.Ordinal))
            {
                return line;
            }
        }

        return null;
    }

    private static bool ContainsSameLine(IReadOnlyList<OcrTextLine> lines, OcrTextLine candidate)
    {
        foreach (var line in lines)
        {
            var sameText = string.Equals(line.Text, candidate.Text, StringComparison.Ordinal);
            var dx = Math.Abs(line.CenterX - candidate.CenterX);
            var dy = Math.Abs(line.CenterY - candidate.CenterY);
            if (sameText && dx < 12 && dy < 12)
            {
                return true;
            }
        }

        return false;
    }
}
