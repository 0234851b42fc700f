/*
 * Holds the config, template store and vision engine that runs share, and puts saving and engine
 * replacement behind one lock. Each operation then raises its matching event, so listeners can
 * refresh. When a Persist flag is false, the save is skipped but the event still fires.
 * ReconfigureVision builds and self-checks a new engine before swapping it in and disposing the
 * old one.
 */
using YysHelper.Core.Vision;

namespace YysHelper.Core.Runtime;

public sealed class SharedRuntimeResources : IDisposable
{
    private bool _disposed;
    private readonly object _saveGate = new();

    public bool PersistConfig { get; init; } = true;
    public bool PersistTemplates { get; init; } = true;

    public SharedRuntimeResources(AppConfig config, TemplateStore templates, HalconVisionEngine vision)
    {
        Config = config;
        Templates = templates;
        Vision = vision;
    }

    public AppConfig Config { get; }
    public TemplateStore Templates { get; }
    public HalconVisionEngine Vision { get; private set; }

    public event System.Action? ConfigChanged;
    public event System.Action? TemplatesChanged;
    public event System.Action? VisionChanged;

    public void SaveConfig()
    {
        // With PersistConfig false nothing is written, yet ConfigChanged still fires, outside the
        // lock.
        lock (_saveGate) if (PersistConfig) JsonConfigStore.Save(AppPaths.ConfigFile, Config);
        ConfigChanged?.Invoke();
    }

    public void SaveTemplates()
    {
        lock (_saveGate) if (PersistTemplates) Templates.Save();
        TemplatesChanged?.Invoke();
    }

    public bool ReloadTemplate(TemplateDefinition template, out string error)
    {
        lock (_saveGate)
        {
            // The store is saved before the engine reloads the template; TemplatesChanged fires
            // only when the reload succeeds and, unlike in SaveTemplates, inside the lock.
            if (PersistTemplates) Templates.Save();
            var ok = Vision.ReloadTemplate(template, out error);
            if (ok) TemplatesChanged?.Invoke();
            return ok;
        }
    }

    public void ReconfigureVision(int referenceWidth, int referenceHeight)
    {
        var next = new HalconVisionEngine(referenceWidth, referenceHeight);
        // The self-check runs before the lock is taken; a failing engine is disposed and its
        // message thrown, and the current engine stays in use.
        var check = next.SelfCheck();
        if (!check.Ok)
        {
            next.Dispose();
            throw new InvalidOperationException(check.Message);
        }

        lock (_saveGate)
        {
            // Loading and swapping under the lock keeps them from interleaving with ReloadTemplate
            // on the old engine; the old engine is disposed only after Vision points to the new
            // one.
            next.LoadTemplates(Templates.Templates);
            var old = Vision;
            Vision = next;
            old.Dispose();
        }
        VisionChanged?.Invoke();
    }

    public void Dispose()
    {
        // A second call returns here, so the engine is disposed only once.
        if (_disposed) return;
        _disposed = true;
        Vision.Dispose();
    }
}
