using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.Domain.Translation;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One glossary row — either a name the game taught us (فریرن, تم جهان) or a term the player added.
/// Every one is pinned in the prompt, so every one is worth correcting.
/// </summary>
public sealed partial class GlossaryRowViewModel : ObservableObject
{
    private string _original;

    public GlossaryRowViewModel(GlossaryEntry entry)
    {
        Term = entry.Term;
        Kind = entry.Kind;
        UserEdited = entry.UserEdited;
        Reviewed = entry.Reviewed;
        Uses = entry.Uses;
        _original = entry.Translation;
        _translation = entry.Translation;
    }

    public string Term { get; }

    public GlossaryKind Kind { get; }

    public bool UserEdited { get; private set; }

    /// <summary>
    /// The player has seen the translated line and agreed.
    /// </summary>
    public bool Reviewed { get; private set; }

    /// <summary>
    /// Translated but nobody has confirmed the line yet.
    /// </summary>
    public bool IsNew => !Reviewed && !UserEdited;

    public int Uses { get; }

    /// <summary>
    /// The player has seen the line this will be overwritten with — either edited it and
    /// saved, or marked it reviewed as it was.
    /// </summary>
    public void MarkSaved(string translation)
    {
        // The saved text becomes the new baseline, so IsDirty drops to false until the player
        // edits again.
        _original = translation;
        UserEdited = true;
        Reviewed = true;

        // UserEdited and Reviewed have no change notification of their own, so every property
        // derived from them is raised here by hand.
        OnPropertyChanged(nameof(IsDirty));
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(OriginText));
    }

    /// <summary>
    /// Both sides compare after trimming only the edit, so a translation that differs from the
    /// saved one by surrounding spaces alone counts as dirty; a blank or all-space edit never
    /// counts as dirty.
    /// </summary>
    public bool IsDirty => !string.Equals(Translation.Trim(), _original, StringComparison.Ordinal) && Translation.Trim().Length > 0;

    public string KindText => Kind switch
    {
        GlossaryKind.Interface => "رابط",
        GlossaryKind.Custom => "دلخواه",
        _ => "نام",
    };

    public string UsesText => Uses == 0 ? "—" : $"{Uses:N0} بار";

    public string OriginText => UserEdited ? "ویرایش شما" : "خودکار";

    /// <summary>
    /// Each edit raises IsDirty too, which lets a save button follow the text as it is typed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDirty))]
    private string _translation;
}
