/*
 * Loads, repairs and saves a JSON index of image templates and their skin variants that is kept
 * under a resources root. The constructor loads at once: a missing, empty or unreadable index is
 * replaced by the catalog defaults, and a readable one is merged with those defaults, normalized
 * and migrated. Runtime-only paths are then resolved against the resources root. Callers query
 * templates by name, list required templates with no usable image, and check that image files are
 * PNGs no larger than the reference resolution. Every write goes through a temporary file that is
 * then moved over the index.
 */
using System.Text.Json;
using YysHelper.Core.Device;
using YysHelper.Core.Runtime;

namespace YysHelper.Core.Vision;

public sealed class TemplateVariantDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    public double Threshold { get; set; } = 0.80;
    public bool Enabled { get; set; } = true;
    public double[]? SearchRegion { get; set; }

    /// <summary>
    /// Checks the disk on every read, so the result follows files added or removed after loading.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Exists => !string.IsNullOrWhiteSpace(FullPath) && System.IO.File.Exists(FullPath);

    [System.Text.Json.Serialization.JsonIgnore]
    public string FullPath { get; set; } = "";
}

public sealed class TemplateDefinition
{
    public string Name { get; set; } = "";
    public string? TaskId { get; set; }
    public string Description { get; set; } = "";
    public string File { get; set; } = "";
    public double Threshold { get; set; } = 0.80;
    public bool Required { get; set; } = true;
    public double[]? SearchRegion { get; set; }
    public List<TemplateVariantDefinition> Variants { get; set; } = new();

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Exists => !string.IsNullOrEmpty(FullPath) && System.IO.File.Exists(FullPath);

    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<TemplateVariantDefinition> EnabledVariants
    {
        get
        {
            yield return new TemplateVariantDefinition
            {
                Id = "default",
                Name = "默认",
                File = File,
                Threshold = Threshold,
                SearchRegion = SearchRegion,
                FullPath = FullPath
            };

            foreach (var variant in Variants)
            {
                if (variant.Enabled)
                    yield return variant;
            }
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasEnabledExistingVariant => EnabledVariants.Any(variant => variant.Exists);

    [System.Text.Json.Serialization.JsonIgnore]
    public string FullPath { get; set; } = "";
}

public sealed class TemplateIndex
{
    public int SchemaVersion { get; set; } = 1;
    public int ReferenceWidth { get; set; } = 1280;
    public int ReferenceHeight { get; set; } = 720;
    public List<TemplateDefinition> Templates { get; set; } = new();
}

public sealed record TemplateIssue(string TemplateName, string VariantName, string Message);

public sealed class TemplateStore
{
    private readonly string _resourcesRoot;

    public TemplateStore(string indexPath, string resourcesRoot)
    {
        IndexPath = indexPath;
        _resourcesRoot = resourcesRoot;
        Load();
    }

    public string IndexPath { get; }
    public string ResourcesRoot => _resourcesRoot;
    public TemplateIndex Index { get; private set; } = new();
    public IReadOnlyList<TemplateDefinition> Templates => Index.Templates;

    /// <summary>
    /// A required template is listed only when neither its own file nor any enabled variant file is
    /// present.
    /// </summary>
    public IEnumerable<TemplateDefinition> MissingRequired =>
        Templates.Where(template => template.Required && !template.HasEnabledExistingVariant);

    /// <summary>
    /// Collects problems instead of throwing: a variant whose file is absent is skipped, and a read
    /// error becomes an issue for that variant only.
    /// </summary>
    public IReadOnlyList<TemplateIssue> ValidateReadable()
    {
        var issues = new List<TemplateIssue>();
        // One buffer is shared by all files; slicing it to the bytes just read keeps leftovers
        // from a previous file out of the header check.
        byte[] buffer = new byte[32];
        foreach (var template in Templates)
        foreach (var variant in template.EnabledVariants)
        {
            if (!variant.Exists)
                continue;
            try
            {
                int length;
                using (var stream = System.IO.File.OpenRead(variant.FullPath))
                    length = stream.Read(buffer, 0, buffer.Length);
                if (!PngSize.TryReadHeader(buffer.AsSpan(0, length), out var size))
                    issues.Add(new TemplateIssue(template.Name, variant.Name, "不是有效的 PNG：" + variant.FullPath));
                else if (size.Width > Index.ReferenceWidth || size.Height > Index.ReferenceHeight)
                    issues.Add(new TemplateIssue(
                        template.Name,
                        variant.Name,
                        $"模板尺寸 {size.Width}x{size.Height} 超过参考分辨率 {Index.ReferenceWidth}x{Index.ReferenceHeight}"));
            }
            catch (Exception ex)
            {
                issues.Add(new TemplateIssue(template.Name, variant.Name, "读取失败：" + ex.Message));
            }
        }
        return issues;
    }

    /// <summary>
    /// Case-insensitive lookup that returns the first match, or null when no template has that
    /// name.
    /// </summary>
    public TemplateDefinition? Get(string name) =>
        Templates.FirstOrDefault(template =>
            string.Equals(template.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Reload() => Load();

    public void Save()
    {
        // The temporary file sits in the target directory, so the move stays on one volume and
        // replaces the index in one step.
        string directory = Path.GetDirectoryName(IndexPath)!;
        Directory.CreateDirectory(directory);
        string tempPath = Path.Combine(
            directory,
            "." + Path.GetFileName(IndexPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            System.IO.File.WriteAllText(
                tempPath,
                JsonSerializer.Serialize(Index, JsonConfigStore.Options));
            // A failed serialization or write leaves the existing index untouched.
            System.IO.File.Move(tempPath, IndexPath, overwrite: true);
        }
        finally
        {
            // Reached with the file still present only when the move did not happen, so no
            // temporary file is left behind.
            if (System.IO.File.Exists(tempPath))
                System.IO.File.Delete(tempPath);
        }
    }

    public string ResolvePath(string relative)
    {
        // A null path resolves to the resources root itself; forward slashes are converted and
        // GetFullPath collapses segments such as "..".
        string normalized = (relative ?? "").Replace('/', Path.DirectorySeparatorChar);
        return Path.GetFullPath(Path.Combine(_resourcesRoot, normalized));
    }

    /// <summary>
    /// Steps run in this order: obtain an index, merge the catalog defaults, normalize every
    /// template and variant, migrate the schema, then save once if anything changed.
    /// </summary>
    private void Load()
    {
        if (!System.IO.File.Exists(IndexPath))
        {
            Index = TemplateCatalog.CreateDefaultIndex();
            Save();
        }
        else
        {
            try
            {
                string json = System.IO.File.ReadAllText(IndexPath);
                Index = JsonSerializer.Deserialize<TemplateIndex>(json, JsonConfigStore.Options)
                        ?? TemplateCatalog.CreateDefaultIndex();
                // Guards against a JSON file that sets "Templates" to null.
                Index.Templates ??= new List<TemplateDefinition>();
                if (Index.Templates.Count == 0)
                {
                    Index = TemplateCatalog.CreateDefaultIndex();
                    Save();
                }
            }
            catch
            {
                try
                {
                    // The unreadable index is kept beside the original under a timestamped
                    // ".corrupt-" name before defaults replace it.
                    System.IO.File.Copy(
                        IndexPath,
                        $"{IndexPath}.corrupt-{DateTime.Now:yyyyMMdd_HHmmss_fff}",
                        overwrite: true);
                }
                catch
                {
                    // 无法备份时不能用默认索引覆盖用户的索引。
                    throw;
                }
                Index = TemplateCatalog.CreateDefaultIndex();
                Save();
            }
        }

        if (Index.ReferenceWidth <= 0)
            Index.ReferenceWidth = 1280;
        if (Index.ReferenceHeight <= 0)
            Index.ReferenceHeight = 720;

        // Null entries are dropped here so the merge below can read each template's fields.
        Index.Templates = Index.Templates.Where(template => template != null).ToList();

        bool changed = false;
        // Catalog templates missing from the index are added, and TaskId, Required, Description
        // and File are reset to the catalog values; Threshold and SearchRegion keep the user's
        // values.
        foreach (var definition in TemplateCatalog.CreateDefaultIndex().Templates)
        {
            var existing = Index.Templates.FirstOrDefault(template =>
                string.Equals(template.Name, definition.Name, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                Index.Templates.Add(definition);
                changed = true;
                continue;
            }

            if (!string.Equals(existing.TaskId, definition.TaskId, StringComparison.OrdinalIgnoreCase))
            {
                existing.TaskId = definition.TaskId;
                changed = true;
            }
            if (existing.Required != definition.Required)
            {
                existing.Required = definition.Required;
                changed = true;
            }
            if (!string.Equals(existing.Description, definition.Description, StringComparison.Ordinal))
            {
                existing.Description = definition.Description;
                changed = true;
            }
            if (!string.Equals(existing.File, definition.File, StringComparison.Ordinal))
            {
                existing.File = definition.File;
                changed = true;
            }
            existing.Variants ??= new List<TemplateVariantDefinition>();
            foreach (var defaultVariant in definition.Variants)
            {
                // Null variants are still present at this point, so the null-conditional avoids a
                // throw; they are removed during normalization below.
                if (existing.Variants.Any(variant =>
                        string.Equals(variant?.Id, defaultVariant.Id, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Added as a copy with its own region array, so later edits do not touch the
                // catalog object.
                existing.Variants.Add(new TemplateVariantDefinition
                {
                    Id = defaultVariant.Id,
                    Name = defaultVariant.Name,
                    File = defaultVariant.File,
                    Threshold = defaultVariant.Threshold,
                    SearchRegion = defaultVariant.SearchRegion?.ToArray(),
                    Enabled = defaultVariant.Enabled
                });
                changed = true;
            }
        }

        // Runs after the merge, so variants and templates added from the catalog are normalized
        // and get resolved paths as well.
        foreach (var template in Index.Templates)
        {
            template.Name ??= "";
            template.Description ??= "";
            template.File ??= "";
            if (string.IsNullOrWhiteSpace(template.TaskId))
            {
                template.TaskId = TemplateCatalog.InferTaskId(template.Name);
                changed = true;
            }
            template.FullPath = ResolvePath(template.File);
            template.Variants = (template.Variants ?? new List<TemplateVariantDefinition>())
                .Where(variant => variant != null)
                .ToList();
            // "default" is reserved for the synthesized variant, and IDs are compared ignoring
            // case.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "default" };
            for (int variantIndex = 0; variantIndex < template.Variants.Count; variantIndex++)
            {
                var variant = template.Variants[variantIndex];
                variant.File ??= "";
                // A blank or repeated ID gets "skin_" plus its 1-based position, counting up past
                // names already taken; for IDs ["a", "A", ""] the result is a, skin_2, skin_3.
                if (string.IsNullOrWhiteSpace(variant.Id) || !ids.Add(variant.Id))
                {
                    int number = variantIndex + 1;
                    string candidate = "skin_" + number;
                    while (!ids.Add(candidate)) candidate = "skin_" + ++number;
                    variant.Id = candidate;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(variant.Name))
                {
                    variant.Name = "皮肤 " + (variantIndex + 1);
                    changed = true;
                }
                variant.FullPath = ResolvePath(variant.File);
            }
        }

        // Older indexes fill only null regions from the catalog, so regions the user set are kept;
        // the version is then raised to 3 and the file is saved, so this runs once.
        if (Index.SchemaVersion < 3)
        {
            var defaults = TemplateCatalog.CreateDefaultIndex().Templates.ToDictionary(
                item => item.Name,
                StringComparer.OrdinalIgnoreCase);
            foreach (var template in Index.Templates)
            {
                if (!defaults.TryGetValue(template.Name, out var defaultDefinition))
                    continue;
                if (template.SearchRegion == null && defaultDefinition.SearchRegion != null)
                {
                    template.SearchRegion = defaultDefinition.SearchRegion.ToArray();
                    changed = true;
                }
                foreach (var variant in template.Variants)
                {
                    if (variant.SearchRegion != null)
                        continue;
                    var defaultVariant = defaultDefinition.Variants.FirstOrDefault(item =>
                        string.Equals(item.Id, variant.Id, StringComparison.OrdinalIgnoreCase));
                    if (defaultVariant?.SearchRegion != null)
                    {
                        variant.SearchRegion = defaultVariant.SearchRegion.ToArray();
                        changed = true;
                    }
                }
            }
            Index.SchemaVersion = 3;
            changed = true;
        }

        // Nothing is written when the loaded index already matched; the default-index branches
        // above have already saved once.
        if (changed)
            Save();
    }
}
