using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.Views;

/// <summary>
/// One row of the picker, with its own enabled state and size line. The service decides what is
/// allowed — this only renders the list it already judged, and remembers which one is ticked.
/// </summary>
public sealed class LibraryChoice : INotifyPropertyChanged
{
    private bool _isSelected;

    public LibraryChoice(LibraryFolderInfo info, string? disabledReason)
    {
        Info = info;
        DisabledReason = disabledReason;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public LibraryFolderInfo Info { get; }

    public string? DisabledReason { get; }

    public string Path => Info.Path;

    /// <summary>
    /// A folder is offered only when the service gave no reason against it and it exists on disk.
    /// </summary>
    public bool IsChoosable => DisabledReason is null && Info.Exists;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public string Detail
    {
        get
        {
            // A missing folder or one reporting zero total size shows the fallback line instead of
            // a size line like "0 of 0".
            var space = Info.Exists && Info.TotalBytes > 0
                ? "آزاد: " + PersianFormat.Bytes(Info.FreeBytes) + " از " + PersianFormat.Bytes(Info.TotalBytes)
                : "پوشه پیدا نشد";
            var main = Info.IsPrimary ? " · پوشه‌ی اصلی" : string.Empty;

            // The service's reason comes first, so a disabled row says why before showing space.
            return DisabledReason is null ? space + main : DisabledReason + " — " + space + main;
        }
    }
}

/// <summary>
/// Which library a game is installed into. The player picks the folder once, here, instead of
/// the program guessing a path that fails later at install time.
/// </summary>
public partial class ChooseLibraryWindow : Modal.ModalWindow
{
    private readonly List<LibraryChoice> _choices;

    public ChooseLibraryWindow(string title, string game, string note, string confirmText, IReadOnlyList<LibraryChoice> choices)
    {
        InitializeComponent();

        // The window works on its own list; the LibraryChoice items themselves are shared with the
        // caller.
        _choices = choices.ToList();
        HeaderTitle = title;
        HeaderSubtitle = game;
        NoteText.Text = note;
        ConfirmButton.Content = confirmText;
        Libraries.ItemsSource = _choices;

        // Preselect the first folder that is actually allowed.
        var first = _choices.FirstOrDefault(c => c.IsChoosable);
        // When no folder is choosable, nothing is ticked, SelectedPath stays null and Confirm does
        // nothing.
        if (first is not null)
        {
            first.IsSelected = true;
        }
    }

    /// <summary>The folder the player picked, or null when none is chosen.</summary>
    public string? SelectedPath =>
        _choices.FirstOrDefault(c => c.IsSelected && c.IsChoosable)?.Path;

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // With no valid selection the click is ignored and the window stays open.
        if (SelectedPath is not null)
        {
            Finish(true);
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Finish(false);
}
