namespace GalteNo.AppServices;

/// <summary>
/// Whether Nav.Translator is shown. A stored preference only, consistent with every
/// other toggle.
/// </summary>
public interface ITranslatorFeature
{
    /// <summary>
    /// Current stored value; read again after Changed fires.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>Fires after the value changes.</summary>
    event EventHandler? Changed;
}
