using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// The launcher's translator switch, cached at startup and flipped live the
/// moment the settings screen changes it, so the tab and the toolbar action
/// follow without a restart.
/// </summary>
public sealed class TranslatorFeature : ITranslatorFeature
{
    /// <summary>
    /// Starts true so the feature reads as enabled until the constructor has read the settings.
    /// </summary>
    private volatile bool _enabled = true;

    public TranslatorFeature(ITranslationSettingsRepository settings)
    {
        try
        {
            // This blocks on the async read. It runs once, when the object is built.
            _enabled = settings.GetAsync(default).GetAwaiter().GetResult().TranslatorEnabled;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A settings read must never keep the launcher from opening; default open.
            _enabled = true;
        }
    }

    public bool IsEnabled => _enabled;

    public event EventHandler? Changed;

    internal void Update(bool enabled)
    {
        // A repeated value returns early, so Changed fires only when the state actually flips.
        if (_enabled == enabled) return;
        _enabled = enabled;
        // Subscribers run on the thread that called Update.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
