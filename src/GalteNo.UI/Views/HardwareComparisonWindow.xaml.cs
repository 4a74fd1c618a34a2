/*
 * Code-behind for a modal window that lets the user continue or cancel and choose a download
 * folder, exposing the outcome as an awaitable task. `CloseWith` settles the task exactly once and
 * closes the window. The `Closed` handler settles it as false for any other way the window closes.
 * The folder picker registers the chosen folder through the view model's folder service, then adds
 * it to the list and selects it.
 */
using Microsoft.Win32;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GalteNo.UI.Views;

/// <summary>
/// The hardware comparison window with a download folder selector; its result can be awaited.
/// </summary>
public partial class HardwareComparisonWindow : ModalWindow
{
    private readonly HardwareComparisonViewModel _viewModel;
    /// <summary>
    /// Settled either by `CloseWith` or by the `Closed` handler, whichever comes first.
    /// </summary>
    private readonly TaskCompletionSource<bool> _resultSource = new();
    /// <summary>
    /// Guards `SetResult`, which throws if the task has already been completed.
    /// </summary>
    private bool _resultSet;

    public HardwareComparisonWindow(HardwareComparisonViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The view model's command reuses the browse handler, so a folder chosen from the view
        // follows the same path.
        viewModel.ChooseFolderCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(
            () => OnBrowseFolderClick(this, new RoutedEventArgs()));
        // Any close path counts as "cancelled" for consumers awaiting the result.
        Closed += (_, _) => _resultSource.TrySetResult(false);
    }

    /// <summary>Whether the user continued (true) or cancelled / closed (false), for awaiting callers.</summary>
    public Task<bool> ResultAsync => _resultSource.Task;

    private void OnContinueClick(object sender, RoutedEventArgs e)
    {
        CloseWith(true);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        CloseWith(false);
    }

    protected override void RequestClose()
    {
        // Routing the base close request through `CloseWith` settles the result as false before
        // the window finishes.
        CloseWith(false);
    }

    private async void OnBrowseFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(_viewModel.SelectedFolder)
                ? _viewModel.SelectedFolder
                : null,
            Title = "پوشه‌ی ذخیره‌سازی این دانلود را انتخاب کنید"
        };

        if (true != dialog.ShowDialog(this))
        {
            return;
        }

        // With no folder service, `added` stays null and the failure check below is skipped.
        var added = _viewModel.FoldersService is null
            ? null
            : await _viewModel.FoldersService.AddAsync(dialog.FolderName);
        // A failed add is shown only when the folder is not already listed. A listed folder is
        // simply selected despite the failure.
        if (added is { IsFailure: true } && !_viewModel.Folders.Any(f => string.Equals(f, dialog.FolderName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageModal.Show("پوشه‌ی دانلود", added.Error.Message, MessageKind.Warning, "باشه");
            return;
        }

        // The case-insensitive match stops entries such as `D:\Games` and `d:\games` from both
        // appearing.
        if (!_viewModel.Folders.Any(f => string.Equals(f, dialog.FolderName, StringComparison.OrdinalIgnoreCase)))
        {
            _viewModel.Folders.Add(dialog.FolderName);
        }

        _viewModel.SelectedFolder = dialog.FolderName;
    }

    private void CloseWith(bool result)
    {
        if (_resultSet)
        {
            return;
        }

        // The flag is set before `Finish`, so the `Closed` handler's `TrySetResult` runs
        // afterwards and does nothing.
        _resultSet = true;
        _resultSource.SetResult(result);
        Finish(result);
    }
}
