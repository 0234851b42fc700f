using System.Drawing;
using System.Drawing.Imaging;
using YysHelper.Core.Runtime;
using YysHelper.Core.Vision;

namespace YysHelper.WebHost;

public sealed partial class Workbench : ITemplateWorkbench
{
    private static readonly TimeSpan FrameLifetime = TimeSpan.FromMinutes(10);
    private readonly Dictionary<string, (byte[] Png, DateTime At)> _frames = new();
    private readonly List<string> _ocrFailures = new();
    private CancellationTokenSource? _ocr;
    private int _ocrLastSaved;
    private string _ocrSummary = "";

    public IReadOnlyList<WorkbenchTemplateDto> Templates() =>
        _resources.Templates.Templates.Select(template =>
        {
            var variants = template.EnabledVariants.ToList();
            return new WorkbenchTemplateDto(template.Name, template.Description, template.Required, template.TaskId ?? "",
                template.Threshold, template.HasEnabledExistingVariant, variants.Count, variants.Count(variant => variant.Exists));
        }).ToList();

    public byte[] TemplateImage(string name)
    {
        var template = _resources.Templates.Templates.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.Ordinal));
        var variant = template?.EnabledVariants.FirstOrDefault(item => item.Exists);
        return variant is null ? null! : File.ReadAllBytes(variant.FullPath);
    }

    /// <summary>截取设备画面并缩放到视觉参考分辨率，以令牌保存供框选。</summary>
    public WorkbenchFrameDto CaptureFrame()
    {
        var device = Session?.Device ?? throw new InvalidOperationException("设备未连接");
        var png = ScaleToReference(device.CapturePng());
        var token = Guid.NewGuid().ToString("N");
        lock (_frames)
        {
            foreach (var stale in _frames.Where(pair => DateTime.UtcNow - pair.Value.At > FrameLifetime).Select(pair => pair.Key).ToList())
                _frames.Remove(stale);
            _frames[token] = (png, DateTime.UtcNow);
        }
        var size = PngSize.Read(png);
        return new WorkbenchFrameDto(token, size.Width, size.Height, Convert.ToBase64String(png));
    }

    public (bool Success, string Message) CaptureTemplate(WorkbenchCaptureRequestDto request)
    {
        byte[] frame;
        lock (_frames)
        {
            if (!_frames.TryGetValue(request.FrameToken ?? "", out var entry) || DateTime.UtcNow - entry.At > FrameLifetime)
                return (false, "截图已过期，请重新截取");
            frame = entry.Png;
        }
        if (request.W <= 0 || request.H <= 0) return (false, "请先框选模板区域");
        var name = (request.Name ?? "").Trim();
        var variantName = (request.VariantName ?? "").Trim();
        if (!IsPlainName(name) || (variantName.Length > 0 && !IsPlainName(variantName))) return (false, "模板名只能是普通文件名");
        var threshold = request.Threshold > 0 ? Math.Clamp(request.Threshold, 0.1, 0.99) : _resources.Config.Vision.DefaultThreshold;
        var crop = PngCrop.Crop(frame, new Rectangle(request.X, request.Y, request.W, request.H));
        if (crop.Length == 0) return (false, "框选区域不在截图内");

        var temp = Path.Combine(Path.GetTempPath(), $"yys-template-{Guid.NewGuid():N}.png");
        double score;
        try
        {
            File.WriteAllBytes(temp, crop);
            score = _resources.Vision.VerifyTemplate(temp, frame);
        }
        finally { File.Delete(temp); }
        if (score < threshold) return (false, $"模板在截图中的匹配度 {score:F2} 低于阈值 {threshold:F2}，请重新框选");

        var store = _resources.Templates;
        var template = store.Get(name);
        if (template is null)
        {
            template = new TemplateDefinition
            {
                Name = name, TaskId = TemplateCatalog.InferTaskId(name), Description = "工作台截取", File = $"images/{name}.png", Required = false,
            };
            store.Index.Templates.Add(template);
        }
        string path;
        if (variantName.Length == 0)
        {
            template.Threshold = threshold;
            template.FullPath = path = store.ResolvePath(template.File);
        }
        else
        {
            var variant = template.Variants.FirstOrDefault(item => item.Id == variantName || item.Name == variantName);
            if (variant is null)
            {
                variant = new TemplateVariantDefinition { Id = variantName, Name = variantName, File = $"images/{name}.{variantName}.png" };
                template.Variants.Add(variant);
            }
            variant.Threshold = threshold;
            variant.FullPath = path = store.ResolvePath(variant.File);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, crop);
        if (!_resources.ReloadTemplate(template, out var error)) return (false, "模板加载失败：" + error);
        return (true, $"模板 {name} 已保存（匹配度 {score:F2}）");
    }

    public (bool Success, string Message) DeleteTemplate(string name)
    {
        var store = _resources.Templates;
        var template = store.Templates.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.Ordinal));
        if (template is null) return (false, "模板不存在");
        foreach (var path in template.Variants.Select(variant => variant.FullPath).Prepend(template.FullPath).Where(File.Exists))
            File.Delete(path);
        _resources.Vision.RemoveTemplate(name);
        var builtin = TemplateCatalog.CreateDefaultIndex().Templates.Any(item => item.Name == name);
        if (builtin) template.Variants.Clear();
        else store.Index.Templates.Remove(template);
        _resources.SaveTemplates();
        return (true, builtin ? $"已删除内置模板 {name} 的图片" : $"已删除模板 {name}");
    }

    public WorkbenchOcrStatusDto OcrStatus()
    {
        lock (_ocrFailures) return new WorkbenchOcrStatusDto(_ocr is not null, _ocrLastSaved, _ocrSummary, _ocrFailures.ToList());
    }

    /// <summary>在已连接设备上循环：截图、跳过未变化的画面、OCR、按行保存裁剪图与文字。</summary>
    public (bool Success, string Message) StartOcrCollect()
    {
        if (_ocr is not null) return (false, "OCR 采集已在运行");
        var device = Session?.Device;
        if (device is null) return (false, "设备未连接，无法开始 OCR 采集");
        if (!WindowsOcrReader.IsAvailable) return (false, "OCR 引擎不可用：未安装中文识别组件");
        var cts = _ocr = new CancellationTokenSource();
        var dir = Path.Combine(AppPaths.LogsDir, "ocr", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        _ = Task.Run(async () =>
        {
            byte[]? last = null;
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var png = device.CapturePng();
                    var thumb = OcrFrameCache.BuildThumb(png);
                    if (thumb is null || last is null || !thumb.AsSpan().SequenceEqual(last))
                    {
                        last = thumb;
                        CollectFrame(png, dir);
                    }
                }
                catch (Exception ex) { OcrFailure(ex.Message); }
                try { await Task.Delay(1000, cts.Token).ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
        });
        return (true, "OCR 采集已开始，保存到 " + dir);
    }

    public (bool Success, string Message) StopOcrCollect()
    {
        var cts = Interlocked.Exchange(ref _ocr, null);
        if (cts is null) return (false, "OCR 采集未在运行");
        cts.Cancel();
        return (true, "OCR 采集已停止");
    }

    private void CollectFrame(byte[] png, string dir)
    {
        var lines = OcrLineReader.ReadMerged(png);
        Directory.CreateDirectory(dir);
        var stamp = DateTime.Now.ToString("HHmmss_fff");
        var saved = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var crop = PngCrop.Crop(png, Rectangle.Round(new RectangleF((float)line.X, (float)line.Y, (float)line.Width, (float)line.Height)));
            if (crop.Length == 0) { OcrFailure($"第 {i + 1} 行「{line.Text}」裁剪失败"); continue; }
            var file = Path.Combine(dir, $"{stamp}_{i:D2}");
            File.WriteAllBytes(file + ".png", crop);
            File.WriteAllText(file + ".txt", line.Text);
            saved++;
        }
        lock (_ocrFailures)
        {
            _ocrLastSaved = saved;
            _ocrSummary = $"{DateTime.Now:HH:mm:ss} 识别 {lines.Count} 行，保存 {saved} 张";
        }
    }

    private void OcrFailure(string message)
    {
        lock (_ocrFailures)
        {
            _ocrFailures.Add($"{DateTime.Now:HH:mm:ss} {message}");
            if (_ocrFailures.Count > 10) _ocrFailures.RemoveAt(0);
        }
    }

    private static bool IsPlainName(string name) =>
        name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name.IndexOfAny(['/', '\\', ':']) < 0;

    private byte[] ScaleToReference(byte[] png)
    {
        var size = PngSize.Read(png);
        var (width, height) = (_resources.Vision.ReferenceWidth, _resources.Vision.ReferenceHeight);
        if (size.Width == width && size.Height == height) return png;
        using var source = new Bitmap(new MemoryStream(png));
        using var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(scaled))
            graphics.DrawImage(source, new Rectangle(0, 0, width, height));
        using var output = new MemoryStream();
        scaled.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
