using System.ComponentModel;
using System.Windows;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using System.Linq;
using System.Collections.Generic;
using GalteNo.UI.Views.Modal;
using Button = Wpf.Ui.Controls.Button;

namespace GalteNo.UI.Views;

/// <summary>One library folder, as the chooser shows it.</summary>
public sealed class LibraryChoice : INotifyPropertyChanged
{
    private bool _isSelected;

    public LibraryChoice(LibraryFolderInfo info, string? disabledReason)
    {
        Info = info;
        DisabledReason = disabledReason;
    }

    public LibraryFolderInfo Info { get; }

    /// <summary>Why this folder can't be offered, or null when it can.</summary>
    public string? DisabledReason { get; }

    public string Path => Info.Path;
    /// <summary>
    /// A folder is offered only when there is no disabled reason and it exists on disk.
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

    /// <summary>Free space, or the row's status line when the folder can't be offered.</summary>
    public string Detail
    {
        get
        {
            // A total size of zero is shown as a missing folder, just like a folder that does not
            // exist.
            var space = Info.Exists && Info.TotalBytes > 0
                ? $"آزاد: {PersianFormat.Bytes(Info.FreeBytes)} از {PersianFormat.Bytes(Info.TotalBytes)}"
                : "پوشه پیدا نشد";
            var primary = Info.IsPrimary ? " · پوشه\u200Cی اصلی" : string.Empty;
            // A disabled row shows its reason before the space line, so the user sees why it
            // cannot be picked.
            return DisabledReason is null ? space + primary : $"{DisabledReason} — {space}{primary}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// The "which library" prompt, as a window of its own.
/// </summary>
public partial class ChooseLibraryWindow
{
    private readonly List<LibraryChoice> _choices;

    public ChooseLibraryWindow(
        string title,
        string game,
        string note,
        string confirmText,
        IReadOnlyList<LibraryChoice> choices)
    {
        InitializeComponent();

        // Copied so the list shown and the list searched for SelectedPath stay the same.
        _choices = choices.ToList();

        HeaderTitle = title;
        HeaderSubtitle = game;
        NoteText.Text = note;
        ConfirmButton.Content = confirmText;

        Libraries.ItemsSource = _choices;

        // Start on the first folder the game will actually let you act in.
        var first = _choices.FirstOrDefault(c => c.IsChoosable);
        // When nothing is choosable, nothing is selected and Confirm does nothing.
        if (first is not null)
        {
            first.IsSelected = true;
        }
    }

    /// <summary>
    /// Rechecks IsChoosable, so a selected folder that cannot be offered never comes back as the
    /// path.
    /// </summary>
    public string? SelectedPath => _choices.FirstOrDefault(c => c.IsSelected && c.IsChoosable)?.Path;

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // With no valid selection the dialog stays open and nothing is returned.
        if (SelectedPath is not null)
        {
            Finish(true);
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Finish(false);
}
