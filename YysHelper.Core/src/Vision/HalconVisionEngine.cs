/*
 * Decodes PNG screenshots into HALCON gray images resized to a fixed reference resolution, and
 * matches named templates against them with NCC models. Template definitions are kept in a list.
 * For each device resolution seen on a frame, a profile state is built lazily that holds NCC
 * models at every scale of that resolution's ladder, and _models points at the active profile's
 * dictionary. Callers load definitions with LoadTemplates first, then create frames and call Find,
 * FindAll or ProbeScore, each of which first switches the active profile to the frame's device
 * size. Model state is read and changed under _sync.
 */
using System.Runtime.InteropServices;
using HalconDotNet;

namespace YysHelper.Core.Vision;

/// <summary>
/// 模板匹配引擎。
/// 职责：管理模板的生命周期（加载、搜索、重新加载），自适应客户端分辨率（根据设备分辨率构建缩放阶梯并懒加载变体）。
/// 模板为 HALCON NCC（归一化互相关）模型。引擎操作在 _sync 锁内。
/// </summary>
public sealed class HalconVisionEngine : IDisposable
{
    /// <summary>
    /// Profile whose models _models currently exposes; null before LoadTemplates and after Dispose.
    /// </summary>
    private ProfileState? _activeProfile;
    /// <summary>
    /// Counter shared by all profile builds; each new ProfileState takes the next value and it is
    /// never reset, so ProfileVersion tells apart any two built profiles, including rebuilds after
    /// LoadTemplates.
    /// </summary>
    private int _profileSeedVersion;
    private readonly int _referenceWidth;
    private readonly int _referenceHeight;
    private readonly object _sync = new();
    /// <summary>
    /// Cache of built profiles keyed by device size; key (0,0) is the reference-only profile built
    /// by LoadTemplates. Entries live until LoadTemplates or Dispose, and RemoveTemplate and
    /// ReloadTemplate edit every cached profile.
    /// </summary>
    private readonly Dictionary<(int Width, int Height), ProfileState> _profileStates = [];
    /// <summary>
    /// Definitions every profile is built from; lazily created profiles read this list, so changes
    /// here reach profiles created later.
    /// </summary>
    private readonly List<TemplateDefinition> _definitions = [];
    /// <summary>
    /// Same dictionary instance as _activeProfile.Models once a profile is active, so edits made to
    /// a profile's Models show here without reassignment.
    /// </summary>
    private Dictionary<string, List<ModelEntry>> _models = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Device size of _activeProfile; (-1,-1) marks none, which no frame key can equal since
    /// EnsureProfileLocked ignores non-positive sizes.
    /// </summary>
    private (int Width, int Height) _activeKey = (-1, -1);

    /// <summary>
    /// Filled only while building the reference (0,0) profile in LoadTemplates, one line per failed
    /// variant; profiles built later for a device size add nothing here.
    /// </summary>
    public List<string> LoadErrors { get; } = [];

    public HalconVisionEngine(int referenceWidth, int referenceHeight)
    {
        // Clamped to at least 1 so the aspect ratio and zoom factors never divide by zero.
        _referenceWidth = Math.Max(1, referenceWidth);
        _referenceHeight = Math.Max(1, referenceHeight);
    }

    public int ReferenceWidth => _referenceWidth;
    public int ReferenceHeight => _referenceHeight;
    /// <summary>
    /// Read without the lock; Version identifies the active ProfileState, and switching back to a
    /// cached profile returns that profile's old value.
    /// </summary>
    public int ProfileVersion => _activeProfile?.Version ?? 0;
    public string ProfileSummary => _activeProfile?.Summary ?? "";
    public string? ProfileWarning => _activeProfile?.Warning;
    /// <summary>
    /// Counts model entries, not templates: one template with two variants on a two-scale ladder
    /// counts as four.
    /// </summary>
    public int LoadedCount { get { lock (_sync) return _models.Values.Sum(models => models.Count); } }
    /// <summary>
    /// True only if the active profile holds at least one loaded model for the name,
    /// case-insensitively; a defined template whose variants all failed to load gives false.
    /// </summary>
    public bool HasTemplate(string name) { lock (_sync) return _models.TryGetValue(name, out var models) && models.Count > 0; }

    public FrameContext CreateFrame(byte[] png)
    {
        // Decode yields one byte per pixel; GenImage1 copies the pixels from the pinned buffer, so
        // the handle can be freed right after the call.
        var (pixels, width, height) = PngGray.Decode(png);
        HObject src;
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { HOperatorSet.GenImage1(out src, "byte", width, height, new HTuple(handle.AddrOfPinnedObject())); }
        finally { handle.Free(); }
        HObject img = src;
        // Every frame is resampled to the reference size, so match coordinates and search regions
        // are all in reference space. X and Y factors are separate, so a device with another
        // aspect ratio is stretched; e.g. 1920x1080 into a 1280x720 reference uses 0.667 on both
        // axes.
        if (width != _referenceWidth || height != _referenceHeight)
        {
            // On success the source is released once the zoomed copy exists; on failure it is
            // released before rethrowing.
            try
            {
                HOperatorSet.ZoomImageFactor(src, out var zoom, _referenceWidth / (double)width, _referenceHeight / (double)height, "bilinear");
                src.Dispose();
                img = zoom;
            }
            catch { src.Dispose(); throw; }
        }
        // img is handed to the FrameContext and not disposed here; callers dispose the frame, as
        // VerifyTemplate does with using.
        return new FrameContext(png, width, height, _referenceWidth, _referenceHeight, img);
    }

    /// <summary>加载模板列表并构建初始缩放状态。幂等：先释放旧模型。</summary>
    public void LoadTemplates(IEnumerable<TemplateDefinition> templates)
    {
        // Disposes the models of every cached profile before clearing them, so a reload releases
        // all earlier NCC models.
        lock (_sync)
        {
            foreach (var profile in _profileStates.Values)
                foreach (var entries in profile.Models.Values)
                    foreach (var entry in entries) entry.Dispose();
            _profileStates.Clear();
            _activeProfile = null;
            _activeKey = (-1, -1);
            _definitions.Clear();
            // Null input yields an empty set, and null items are dropped.
            if (templates is not null) _definitions.AddRange(templates.Where(template => template is not null));
            LoadErrors.Clear();
            _models = new Dictionary<string, List<ModelEntry>>(StringComparer.OrdinalIgnoreCase);
            // Only the reference profile (ladder [1.0]) is built now and its load errors recorded;
            // device-specific profiles are built on the first frame of each size.
            var activeProfile = CreateProfileStateLocked(0, 0);
            _activeProfile = activeProfile;
            _activeKey = (0, 0);
            _models = activeProfile.Models;
        }
    }

    public void RemoveTemplate(string name)
    {
        lock (_sync)
        {
            // The definition is removed so profiles built later skip it; existing profiles drop
            // and dispose its models. _models needs no update because it is the active profile's
            // own dictionary.
            _definitions.RemoveAll(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            foreach (var profile in _profileStates.Values)
                if (profile.Models.Remove(name, out var entries)) foreach (var entry in entries) entry.Dispose();
        }
    }

    /// <summary>重新加载单个模板（例如用户在设置中调整了阈值）。保留旧缩放状态。</summary>
    public bool ReloadTemplate(TemplateDefinition template, out string error)
    {
        lock (_sync)
        {
            // Reload is all-or-nothing: new models are built for every cached profile before any
            // old one is replaced.
            var replacements = new List<(ProfileState Profile, List<ModelEntry> Entries)>();
            foreach (var profile in _profileStates.Values)
            {
                var entries = new List<ModelEntry>();
                var failures = new List<string>();
                foreach (var variant in template.EnabledVariants)
                {
                    if (!variant.Exists) continue;
                    foreach (var scale in profile.Ladder)
                    {
                        var entry = TryLoadTemplate(template.Name, variant, scale, out var localError);
                        if (entry is null) failures.Add($"{variant.Name}：{localError}");
                        else entries.Add(entry);
                    }
                }
                // A single failed variant and scale, or no enabled variant that exists, aborts:
                // entries built for this and earlier profiles are disposed, every profile keeps
                // its old models and the stored definition is unchanged.
                if (failures.Count > 0 || entries.Count == 0)
                {
                    foreach (var entry in entries) entry.Dispose();
                    foreach (var prepared in replacements)
                        foreach (var entry in prepared.Entries) entry.Dispose();
                    error = failures.Count > 0 ? string.Join("；", failures) : "没有可加载的启用模板";
                    return false;
                }
                replacements.Add((profile, entries));
            }
            // Only now are old entries disposed and replaced, profile by profile. With no cached
            // profiles this loop is empty and only the definition below changes.
            foreach (var replacement in replacements)
            {
                if (replacement.Profile.Models.Remove(template.Name, out var oldEntries))
                    foreach (var entry in oldEntries) entry.Dispose();
                replacement.Profile.Models[template.Name] = replacement.Entries;
            }
            if (_activeProfile is not null) _models = _activeProfile.Models;
            var index = _definitions.FindIndex(item => string.Equals(item.Name, template.Name, StringComparison.OrdinalIgnoreCase));
            // Replaces the definition by case-insensitive name, or appends it, so profiles built
            // later use the new settings.
            if (index >= 0) _definitions[index] = template;
            else _definitions.Add(template);
            error = "";
            return true;
        }
    }

    /// <summary>在帧的全图中搜索模板。</summary>
    public MatchResult? Find(FrameContext frame, string templateName)
    {
        lock (_sync)
        {
            // Switches to the frame's device profile first, which may load models for a new
            // resolution while holding the lock.
            EnsureProfileLocked(frame);
            if (!_models.TryGetValue(templateName, out var models)) return null;
            MatchResult? best = null;
            // Each variant and scale of the template is searched in its own stored region; the
            // highest score that passes its own threshold wins, and ties keep the first found.
            foreach (var model in models)
            {
                var r = FindModel(frame, templateName, model);
                if (r is not null && (best is null || r.Score > best.Score)) best = r;
            }
            return best;
        }
    }

    /// <summary>限制在指定区域内搜索。</summary>
    public MatchResult? Find(FrameContext frame, string templateName, double[] region)
    {
        // The request is [x, y, width, height] in reference space; any other shape or a
        // non-positive size returns null before the lock is taken.
        if (region is not { Length: 4 } || region[2] <= 0 || region[3] <= 0) return null;
        lock (_sync)
        {
            EnsureProfileLocked(frame);
            if (!_models.TryGetValue(templateName, out var models)) return null;
            MatchResult? best = null;
            foreach (var model in models)
            {
                // The request is cut to each model's stored region; e.g. request [0,0,100,100]
                // with stored [50,50,100,100] searches [50,50,50,50], and a model whose region
                // does not overlap is skipped.
                var effectiveRegion = IntersectRegion(model.SearchRegion, region);
                if (effectiveRegion is null) continue;
                var r = FindModel(frame, templateName, model, effectiveRegion);
                if (r is not null && (best is null || r.Score > best.Score)) best = r;
            }
            return best;
        }
    }

    /// <summary>区域均值灰度。</summary>
    public double AverageGray(FrameContext frame, double x, double y, double width, double height)
    {
        lock (_sync)
        {
            // HALCON rectangles take row/column corners, so y comes first. Coordinates are in the
            // reference space of frame.Image, and the active profile is not consulted.
            HOperatorSet.GenRectangle1(out var rect, y, x, y + height, x + width);
            try { HOperatorSet.Intensity(rect, frame.Image, out var mean, out var deviation); using (mean) using (deviation) return mean.D; }
            finally { rect.Dispose(); }
        }
    }

    /// <summary>探针分数：对模板的各个模型在帧上做一次与模型阈值无关的 NCC 搜索，返回最高相关度。</summary>
    public double ProbeScore(FrameContext frame, string templateName)
    {
        lock (_sync)
        {
            EnsureProfileLocked(frame);
            if (!_models.TryGetValue(templateName, out var models)) return 0.0;
            var best = 0.0;
            // Unknown templates give 0.0; otherwise this is the maximum raw score over all models,
            // ignoring each model's Threshold.
            foreach (var model in models)
                best = Math.Max(best, ProbeScoreModel(frame, model));
            return best;
        }
    }

    /// <summary>探针模式：在模型搜索区域内以低阈值单档搜索，返回当前模型在帧上的最高相关度（0..1）。</summary>
    private static double ProbeScoreModel(FrameContext frame, ModelEntry model)
    {
        HObject? searchImage = null;
        try
        {
            var image = frame.Image;
            var searchRegion = model.SearchRegion;
            if (searchRegion is { Length: 4 })
            {
                // [x, y, w, h] becomes row1=y, col1=x, row2=y+h, col2=x+w; the reduced image is
                // kept and released in the outer finally.
                HOperatorSet.GenRectangle1(out var region, searchRegion[1], searchRegion[0], searchRegion[1] + searchRegion[3], searchRegion[0] + searchRegion[2]);
                try { HOperatorSet.ReduceDomain(frame.Image, region, out var reduced); searchImage = reduced; image = reduced; }
                finally { region.Dispose(); }
            }
            // 探针只需“找出你像不像”，用宽松的公共阈值 + 单档，得到与模型阈值无关的相关度
            HOperatorSet.FindNccModel(image, model.ModelId, -0.05, 0.1, 0.1, 1, 0.5, "true", 0, out var rows, out var cols, out var angles, out var score);
            try { return rows.Length == 0 ? 0.0 : score.D; }
            finally { rows.Dispose(); cols.Dispose(); angles.Dispose(); score.Dispose(); }
        }
        finally
        {
            searchImage?.Dispose();
        }
    }

    /// <summary>检测所有匹配位置：按搜索区域限制，聚合多模型多档位。</summary>
    public IReadOnlyList<MatchResult> FindAll(FrameContext frame, string templateName, double[] region, int maxMatches)
    {
        if (region is not { Length: 4 } || region[2] <= 0 || region[3] <= 0) return Array.Empty<MatchResult>();
        lock (_sync)
        {
            EnsureProfileLocked(frame);
            if (!_models.TryGetValue(templateName, out var models)) return Array.Empty<MatchResult>();
            var results = new List<MatchResult>();
            foreach (var model in models)
            {
                var effectiveRegion = IntersectRegion(model.SearchRegion, region);
                if (effectiveRegion is not null)
                    results.AddRange(FindAllModel(frame, templateName, model, effectiveRegion, Math.Max(1, maxMatches)));
            }
            return results;
        }
    }

    private static List<MatchResult> FindAllModel(FrameContext frame, string templateName, ModelEntry model, double[] region, int maxMatches)
    {
        var results = new List<MatchResult>();
        HObject? searchImage = null;
        try
        {
            HOperatorSet.GenRectangle1(out var searchRegion, region[1], region[0], region[1] + region[3], region[0] + region[2]);
            try { HOperatorSet.ReduceDomain(frame.Image, searchRegion, out var reducedImage); searchImage = reducedImage; }
            finally { searchRegion.Dispose(); }
            // HALCON returns up to maxMatches hits scoring at least 0.1 with overlap at most 0.5;
            // hits below the model's own Threshold are dropped afterwards, so fewer than
            // maxMatches may remain.
            HOperatorSet.FindNccModel(searchImage!, model.ModelId, -0.05, 0.1, 0.1, maxMatches, 0.5, "true", 0, out var rows, out var cols, out var angles, out var scores);
            try
            {
                for (var i = 0; i < rows.Length; i++)
                {
                    if (scores[i].D < model.Threshold) continue;
                    var vx = cols[i].D;
                    var vy = rows[i].D;
                    // Column is x and row is y; device coordinates come from the frame while the
                    // reference values are kept too, and the angle is converted from radians to
                    // degrees.
                    results.Add(new MatchResult(templateName, scores[i].D, frame.ToDeviceX(vx), frame.ToDeviceY(vy), vx, vy, angles[i].D * 180.0 / Math.PI)
                    {
                        VariantId = model.VariantId,
                        VariantName = model.VariantName,
                        TemplateWidth = model.Width,
                        TemplateHeight = model.Height,
                    });
                }
            }
            finally { rows.Dispose(); cols.Dispose(); angles.Dispose(); scores.Dispose(); }
        }
        finally
        {
            searchImage?.Dispose();
        }
        return results;
    }

    private static double[]? IntersectRegion(double[]? staticRegion, double[] request)
    {
        var x = request[0];
        var y = request[1];
        // Works on edges, so the result is the overlap of two rectangles; with no stored region
        // the request comes back as a new array.
        var right = request[0] + request[2];
        var bottom = request[1] + request[3];
        if (staticRegion is { Length: 4 })
        {
            x = Math.Max(x, staticRegion[0]);
            y = Math.Max(y, staticRegion[1]);
            right = Math.Min(right, staticRegion[0] + staticRegion[2]);
            bottom = Math.Min(bottom, staticRegion[1] + staticRegion[3]);
        }
        // Touching or disjoint rectangles give zero or negative size and return null.
        return right <= x || bottom <= y ? null : [x, y, right - x, bottom - y];
    }

    private static MatchResult? FindModel(FrameContext frame, string templateName, ModelEntry model, double[]? regionOverride = null)
    {
        HObject? searchImage = null;
        try
        {
            var image = frame.Image;
            // An explicit region replaces the model's stored one; with neither, the whole frame is
            // searched.
            var searchRegion = regionOverride ?? model.SearchRegion;
            if (searchRegion is { Length: 4 })
            {
                HOperatorSet.GenRectangle1(out var region, searchRegion[1], searchRegion[0], searchRegion[1] + searchRegion[3], searchRegion[0] + searchRegion[2]);
                try
                {
                    HOperatorSet.ReduceDomain(frame.Image, region, out var reduced);
                    searchImage = reduced;
                    image = reduced;
                }
                finally { region.Dispose(); }
            }

            HOperatorSet.FindNccModel(image, model.ModelId, -0.05, 0.1, 0.1, 1, 0.5, "true", 0, out var rows, out var cols, out var angles, out var scores);
            try
            {
                // The search uses the fixed 0.1 minimum score, so the model's Threshold is applied
                // here; a hit below it counts as no match.
                if (rows.Length == 0 || scores.D < model.Threshold) return null;
                var vx = cols.D;
                var vy = rows.D;
                return new MatchResult(templateName, scores.D, frame.ToDeviceX(vx), frame.ToDeviceY(vy), vx, vy, angles.D * 180.0 / Math.PI)
                {
                    VariantId = model.VariantId,
                    VariantName = model.VariantName,
                    TemplateWidth = model.Width,
                    TemplateHeight = model.Height,
                };
            }
            finally { rows.Dispose(); cols.Dispose(); angles.Dispose(); scores.Dispose(); }
        }
        finally
        {
            searchImage?.Dispose();
        }
    }

    /// <summary>使用真实帧验证候选模板能否命中。</summary>
    public double VerifyTemplate(string templatePath, byte[] framePng, double[]? searchRegion = null)
    {
        // Runs outside the lock and never touches loaded models: the candidate file becomes a
        // temporary unscaled NCC model, searched once on the resized frame, and its raw best score
        // (0.0 on no hit) is returned with no threshold.
        using var frame = CreateFrame(framePng);
        var disposables = new List<IDisposable>();
        HTuple? model = null;
        HObject? roiFrame = null;
        try
        {
            var image = ReadGrayImage(templatePath, disposables);
            // Same model settings as TryLoadTemplate (automatic levels, ±0.05 rad, automatic angle
            // step, polarity kept), so the score is comparable to a loaded model at scale 1.0.
            HOperatorSet.CreateNccModel(image, "auto", -0.05, 0.1, "auto", "use_polarity", out var createdModel);
            model = createdModel;
            var searchFrame = frame.Image;
            if (searchRegion is { Length: 4 })
            {
                HOperatorSet.GenRectangle1(out var region, searchRegion[1], searchRegion[0], searchRegion[1] + searchRegion[3], searchRegion[0] + searchRegion[2]);
                try
                {
                    HOperatorSet.ReduceDomain(frame.Image, region, out var reduced);
                    roiFrame = reduced;
                    searchFrame = reduced;
                }
                finally { region.Dispose(); }
            }
            HOperatorSet.FindNccModel(searchFrame, createdModel, -0.05, 0.1, 0.1, 1, 0.5, "true", 0, out var rows, out var cols, out var angles, out var scores);
            using (rows) using (cols) using (angles) using (scores) return rows.Length == 0 ? 0.0 : scores.D;
        }
        finally
        {
            roiFrame?.Dispose();
            model?.Dispose();
            foreach (var item in disposables) item.Dispose();
        }
    }

    public (bool Ok, string Message) SelfCheck()
    {
        HObject? src = null, thr = null, roi = null, img = null;
        HTuple? model = null;
        try
        {
            // Builds a 320x240 synthetic gray ramp, creates an NCC model from a rectangle inside
            // it, and searches the full ramp. Success means only that these operators ran without
            // throwing; the match outcome is not checked.
            HOperatorSet.GenImageGrayRamp(out src, 0.1, 1.0, 128, 0, 0, 320, 240);
            HOperatorSet.Threshold(src, out thr, 128, 255);
            HOperatorSet.GenRectangle1(out roi, 40, 60, 160, 220);
            HOperatorSet.ReduceDomain(src, roi, out img);
            HOperatorSet.CreateNccModel(img, "auto", -0.05, 0.1, "auto", "use_polarity", out var createdModel);
            model = createdModel;
            HOperatorSet.FindNccModel(src, createdModel, -0.05, 0.1, 0.5, 1, 0.5, "true", 0, out var rows, out var cols, out var angles, out var scores);
            rows.Dispose(); cols.Dispose(); angles.Dispose(); scores.Dispose();
            return (true, "HALCON 算子自检通过");
        }
        catch (Exception ex) { return (false, "HALCON 自检失败：" + ex.Message); }
        finally { model?.Dispose(); src?.Dispose(); thr?.Dispose(); roi?.Dispose(); img?.Dispose(); }
    }

    public void Dispose()
    {
        // Releases every model of every profile; the definitions list is kept.
        lock (_sync)
        {
            foreach (var profile in _profileStates.Values)
                foreach (var entries in profile.Models.Values)
                    foreach (var entry in entries) entry.Dispose();
            _profileStates.Clear();
            _models = new Dictionary<string, List<ModelEntry>>(StringComparer.OrdinalIgnoreCase);
            _activeProfile = null;
            _activeKey = (-1, -1);
        }
    }

    /// <summary>
    /// Device sizes of zero or less keep whatever profile is active. Cached profiles are reused
    /// as-is; a size never seen before builds a full model set for its ladder, reading every
    /// template file again.
    /// </summary>
    private void EnsureProfileLocked(FrameContext frame)
    {
        var key = (frame.DeviceWidth, frame.DeviceHeight);
        if (key.DeviceWidth <= 0 || key.DeviceHeight <= 0) return;
        if (_activeProfile is not null && _activeKey == key) return;
        if (!_profileStates.TryGetValue(key, out var state))
            state = CreateProfileStateLocked(key.DeviceWidth, key.DeviceHeight);
        _activeProfile = state;
        _activeKey = key;
        _models = state.Models;
    }

    private ProfileState CreateProfileStateLocked(int deviceWidth, int deviceHeight)
    {
        var ladder = BuildScaleLadder(deviceWidth);
        // Errors are recorded only for the reference profile (device width 0), so a device profile
        // whose templates fail simply lacks those entries.
        var models = BuildModelsForLocked(ladder, recordErrors: deviceWidth <= 0);
        var scaleText = string.Join("/", ladder.Select(scale => scale.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)));
        string? warning = null;
        var referenceAspect = _referenceWidth / (double)_referenceHeight;
        // Warns when the device aspect differs from the reference aspect by more than 2% of it;
        // e.g. with reference 1280x720 (1.778), device 2400x1080 (2.222) warns and 1920x1080 does
        // not.
        if (deviceWidth > 0 && Math.Abs(deviceWidth / (double)Math.Max(1, deviceHeight) - referenceAspect) > referenceAspect * 0.02)
            warning = $"设备分辨率 {deviceWidth}x{deviceHeight} 与参考宽高比不一致，界面可能被拉伸";
        var summary = deviceWidth > 0
            ? $"视觉自适应：设备 {deviceWidth}x{deviceHeight}，匹配档位 {scaleText}"
            : "视觉自适应：未感知设备分辨率，按参考分辨率匹配";
        // Takes the next counter value, and the profile is cached under its device size before
        // returning.
        var profile = new ProfileState { Models = models, Ladder = ladder, Summary = summary, Warning = warning, Version = ++_profileSeedVersion };
        _profileStates[(deviceWidth, deviceHeight)] = profile;
        return profile;
    }

    /// <summary>
    /// 根据设备宽度构建缩放阶梯：生成 [1.0, 参考宽/设备宽]，比例须在 0.1..4.0 之间且与 1.0 相差超过 2%，否则为 [1.0]。
    /// 设备宽 &lt;= 0 时退回 [1.0]。
    /// </summary>
    private double[] BuildScaleLadder(int deviceWidth)
    {
        if (deviceWidth <= 0) return [1.0];
        // E.g. reference width 1280 with device 1920 gives ratio 0.667 and ladder [1.0, 0.667];
        // device 1300 gives 0.985, within 2% of 1.0, so only [1.0].
        var ratio = _referenceWidth / (double)deviceWidth;
        // 缩放过小或过大都没意义
        if (ratio < 0.1 || ratio > 4.0 || Math.Abs(ratio - 1.0) <= 0.02) return [1.0];
        return [1.0, ratio];
    }

    private Dictionary<string, List<ModelEntry>> BuildModelsForLocked(double[] ladder, bool recordErrors)
    {
        var result = new Dictionary<string, List<ModelEntry>>(StringComparer.OrdinalIgnoreCase);
        // Variants missing on disk are skipped silently; a template gets a key only once at least
        // one entry loads, so HasTemplate is false when none does.
        foreach (var template in _definitions)
        {
            foreach (var variant in template.EnabledVariants)
            {
                if (!variant.Exists) continue;
                foreach (var scale in ladder)
                {
                    var entry = TryLoadTemplate(template.Name, variant, scale, out var error);
                    if (entry is null)
                    {
                        if (recordErrors && Math.Abs(scale - 1.0) < 1e-6)
                            LoadErrors.Add($"{template.Name}/{variant.Name}：{error}");
                        continue;
                    }
                    if (!result.TryGetValue(template.Name, out var list)) { list = []; result.Add(template.Name, list); }
                    list.Add(entry);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// 把模板以指定缩放系数加载为一个 ModelEntry。
    /// 模板先缩放，再创建 NCC 模型；搜索时按同一配置比较。
    /// </summary>
    private ModelEntry? TryLoadTemplate(string templateName, TemplateVariantDefinition variant, double scale, out string error)
    {
        error = "";
        var imageDisposables = new List<IDisposable>();
        HTuple? model = null;
        try
        {
            // Image intermediates go into imageDisposables and are released in finally; only the
            // NCC model outlives this method.
            var raw = ReadGrayImage(variant.FullPath, imageDisposables);
            var template = raw;
            // 仅当缩放系数偏离 1.0 时才缩放，避免不必要的开销与插值误差
            if (Math.Abs(scale - 1.0) > 1e-6)
            {
                // Templates are scaled with constant interpolation, while CreateFrame resamples
                // frames bilinearly.
                HOperatorSet.ZoomImageFactor(raw, out var zoomed, scale, scale, "constant");
                imageDisposables.Add(zoomed);
                template = zoomed;
            }
            // Width and Height are the size after scaling, which MatchResult reports as the
            // template size.
            HOperatorSet.GetImageSize(template, out var w, out var h);
            imageDisposables.Add(w); imageDisposables.Add(h);
            HOperatorSet.CreateNccModel(template, "auto", -0.05, 0.1, "auto", "use_polarity", out var createdModel);
            model = createdModel;
            var result = new ModelEntry
            {
                ModelId = createdModel,
                Width = w.I,
                Height = h.I,
                Threshold = Math.Clamp(variant.Threshold, 0.1, 0.99),
                // 未缩放时搜索区域保留原值；缩放系数小于 1 时按 1/scale 放大搜索窗口
                SearchRegion = InflateSearchRegion(variant.SearchRegion, scale),
                FilePath = variant.FullPath,
                VariantId = variant.Id,
                VariantName = variant.Name,
                Scale = scale,
            };
            // Clearing the local hands ownership of the model to the entry, so the finally does
            // not dispose it on success; on exception it is disposed there.
            model = null;
            return result;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
        finally
        {
            model?.Dispose();
            foreach (var item in imageDisposables) item.Dispose();
        }
    }

    /// <summary>
    /// 缩放系数小于 1 时，以原搜索区域中心为基准按 1/scale 放大搜索区域，并限制在参考画布内；
    /// 否则返回原区域的副本。
    /// </summary>
    private double[]? InflateSearchRegion(double[]? region, double scale)
    {
        // Regions not of length 4 become null, meaning the whole frame; scale 1.0 or above returns
        // a copy, so entries never share the definition's array.
        if (region is not { Length: 4 }) return null;
        if (scale >= 0.999999) return region.ToArray();
        // Width and height grow by 1/scale around the centre, then the origin is clamped to 0 and
        // the size to the reference canvas; e.g. [100,100,200,100] at scale 0.5 gives 400x200
        // around (200,150), so x=0, y=50, then both sizes are capped by the reference size.
        var extra = (1.0 / scale - 1.0);
        var w = region[2] * (1.0 + extra);
        var h = region[3] * (1.0 + extra);
        var cx = region[0] + region[2] / 2.0;
        var cy = region[1] + region[3] / 2.0;
        var x = Math.Max(0, cx - w / 2.0);
        var y = Math.Max(0, cy - h / 2.0);
        // 限制不超出参考画布
        w = Math.Min(w, _referenceWidth - x);
        h = Math.Min(h, _referenceHeight - y);
        return [x, y, w, h];
    }

    /// <summary>
    /// Returns a single-channel image for 3- or 4-channel input, with alpha dropped first; other
    /// channel counts pass through unchanged. Every created object, including the returned one,
    /// goes into disposables, so the result is valid only until the caller disposes that list.
    /// </summary>
    private static HObject ReadGrayImage(string path, List<IDisposable> disposables)
    {
        HOperatorSet.ReadImage(out var source, path);
        disposables.Add(source);
        HOperatorSet.CountChannels(source, out var channels);
        disposables.Add(channels);
        var gray = source;

        // Drop the alpha channel before converting to gray.
        if (channels.I == 4)
        {
            HOperatorSet.Decompose4(source, out var red, out var green, out var blue, out var alpha);
            disposables.Add(red); disposables.Add(green); disposables.Add(blue); disposables.Add(alpha);
            HOperatorSet.Compose3(red, green, blue, out var rgb);
            disposables.Add(rgb);
            HOperatorSet.Rgb1ToGray(rgb, out var converted);
            disposables.Add(converted);
            gray = converted;
        }
        else if (channels.I >= 3)
        {
            HOperatorSet.Rgb1ToGray(source, out var converted);
            disposables.Add(converted);
            gray = converted;
        }

        return gray;
    }

    /// <summary>
    /// Owns one NCC model handle, freed by Dispose; the other fields record how the model was built
    /// and are copied into each match.
    /// </summary>
    private sealed class ModelEntry : IDisposable
    {
        public required HTuple ModelId { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required double Threshold { get; init; }
        public double[]? SearchRegion { get; init; }
        public required string FilePath { get; init; }
        public required string VariantId { get; init; }
        public required string VariantName { get; init; }
        public double Scale { get; init; } = 1.0;
        public void Dispose() => ModelId.Dispose();
    }

    /// <summary>
    /// Everything built for one device size: models per template name, the scale ladder used,
    /// summary and warning text, and the counter value taken at build.
    /// </summary>
    private sealed class ProfileState
    {
        public required Dictionary<string, List<ModelEntry>> Models { get; init; }
        public required double[] Ladder { get; init; }
        public required string Summary { get; init; }
        public string? Warning { get; init; }
        public required int Version { get; init; }
    }
}
