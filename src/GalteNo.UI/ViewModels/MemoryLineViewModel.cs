/*
 * View model for one cached translation line: it compares the trimmed edited text with the last
 * saved text to report unsaved changes, and MarkSaved swaps in a manual-origin copy of the record
 * and raises change notices for the computed properties.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.Domain.Translation;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// Wraps one <see cref="CachedTranslation"/> for the memory UI: holds the
/// editable translation and tracks the persisted version.
/// </summary>
public sealed partial class MemoryLineViewModel : ObservableObject
{
    /// <summary>
    /// Last saved text, trimmed after MarkSaved but taken untrimmed from the line at construction.
    /// </summary>
    private string _saved;

    public MemoryLineViewModel(CachedTranslation line)
    {
        Line = line;
        _saved = line.Translation;
        // Sets the backing field directly, so construction raises no change notification.
        _translation = line.Translation;
    }

    public CachedTranslation Line { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string _translation;

    public string Source => Line.SourceText;

    /// <summary>Text changed since the last save.</summary>
    public bool IsDirty => Translation.Trim().Length > 0
                           && !string.Equals(Translation.Trim(), _saved, StringComparison.Ordinal);

    public bool IsManual => Line.Origin == TranslationCacheOrigin.Manual;

    /// <summary>
    /// A usage count of zero shows a dash instead of a number.
    /// </summary>
    public string Detail => (Line.UsageCount == 0 ? "—" : $"{Line.UsageCount:N0} بار")
                            + (IsManual ? " · ویرایش شما" : " · خودکار");

    public void MarkSaved(string translation)
    {
        _saved = translation.Trim();
        // The record is replaced with a copy, so the line counts as manual from then on.
        Line = Line with { Translation = _saved, Origin = TranslationCacheOrigin.Manual };
        // The computed properties have no setters, so their change notices must be raised here.
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(IsManual));
        OnPropertyChanged(nameof(Detail));
    }
}
