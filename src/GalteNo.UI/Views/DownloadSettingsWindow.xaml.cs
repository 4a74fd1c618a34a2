/*
 * Code-behind for the download settings modal, which binds the window to its view model and lets
 * the user pick a new destination folder. A picked folder is saved through the view model's
 * folders service when one exists. It is then added to the folder list unless an entry already
 * matches it ignoring case. Finally it becomes the current destination.
 */
using System.Windows;
using GalteNo.Common.Formatting;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// پنجره و مودال تنظیمات دانلود یک بازی — هماهنگ با طراحی «دانلود‌های من».
/// </summary>
public partial class DownloadSettingsWindow : ModalWindow
{
    #region Fields

    /// <summary>مدل نمای تنظیمات دانلود.</summary>
    private readonly DownloadSettingsViewModel _viewModel;

    #endregion

    #region Constructors

    /// <summary>سازنده دارای بدنه باینداینگ به تنظیمات.</summary>
    public DownloadSettingsWindow(DownloadSettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Assigned once from GroupTitle, so later changes to GroupTitle do not update the header.
        HeaderSubtitle = viewModel.GroupTitle;
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    private void OnCloseClick(object sender, RoutedEventArgs e) => RequestClose();

    /// <summary>انتخاب پوشه تازه از دیالوگ نظام فایل، افزودن به فهرست و انتخاب خودکار.</summary>
    private async void OnBrowseFolderClick(object sender, RoutedEventArgs e)
    {
        // The current destination is used as the starting folder only if it exists on disk;
        // otherwise null leaves the choice to the dialog.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(_viewModel.DestinationFolder) ? _viewModel.DestinationFolder : null,
            Title = "پوشه‌ی جدید ذخیره‌سازی این دانلود را انتخاب کنید"
        };

        // ShowDialog returns bool?, and both null and false end the method with nothing changed.
        if (!(dialog.ShowDialog(this) ?? false))
        {
            return;
        }

        // With no folders service, save stays null and the folder is only added to the in-memory
        // list.
        var save = _viewModel.FoldersService is null ? null : await _viewModel.FoldersService.AddAsync(dialog.FolderName);
        // A failed save blocks the choice only when the folder is not already listed; a failure
        // for a listed folder still lets it be selected.
        if (save is not null && save.IsFailure && !_viewModel.Folders.Any(folder => string.Equals(folder, dialog.FolderName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageModal.Show("پوشه‌ی دانلود", save.Error.Message, MessageKind.Warning, "باشه");
            return;
        }

        // A case-insensitive match, so "D:\Games" and "d:\games" count as one entry.
        if (!_viewModel.Folders.Any(folder => string.Equals(folder, dialog.FolderName, StringComparison.OrdinalIgnoreCase)))
        {
            _viewModel.Folders.Add(dialog.FolderName);
        }

        // Set last, so the destination always names an entry that is in Folders.
        _viewModel.DestinationFolder = dialog.FolderName;
    }

    #endregion
}
