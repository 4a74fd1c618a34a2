/*
 * Presents one dashboard section whose content comes from a caller-supplied load delegate run
 * through a SectionLoader. The loader holds the section state; every Is* flag and IsVisible are
 * computed from it, and the loader's Changed event triggers one batch of notifications for all of
 * them. RefreshAsync and the generated RetryCommand start the same load.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

public sealed partial class DashboardSectionViewModel : ObservableObject
{
    private readonly SectionLoader _loader = new();
    private readonly Func<CancellationToken, Task<bool>> _load;

    [ObservableProperty]
    private object? _content;

    public DashboardSectionViewModel(
        string key,
        string title,
        string emptyTitle,
        string emptyDescription,
        SymbolRegular emptyIcon,
        Func<CancellationToken, Task<bool>> load,
        bool hideWhenEmpty = false)
    {
        HideWhenEmpty = hideWhenEmpty;
        Key = key;
        Title = title;
        EmptyTitle = emptyTitle;
        EmptyDescription = emptyDescription;
        EmptyIcon = emptyIcon;
        _load = load;
        // Changed may fire off the UI thread; notifications are raised directly when already on
        // the dispatcher thread or when no WPF Application exists, otherwise they are queued onto
        // the dispatcher so bound controls update on their own thread.
        _loader.Changed += (_, _) =>
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                RaiseStateChanged();
                return;
            }

            dispatcher.InvokeAsync(RaiseStateChanged);
        };
    }

    /// <summary>
    /// Sections that opt in are only visible once they are ready or have failed.
    /// </summary>
    public bool HideWhenEmpty { get; }
    /// <summary>
    /// With HideWhenEmpty false the section always shows; with it true, the Loading and Empty
    /// states keep it hidden.
    /// </summary>
    public bool IsVisible => !HideWhenEmpty || State == SectionState.Ready || State == SectionState.Failed;

    public string Key { get; }

    public string Title { get; }

    public string EmptyTitle { get; }

    public string EmptyDescription { get; }

    public SymbolRegular EmptyIcon { get; }

    public SectionState State => _loader.State;

    public bool IsLoading => State == SectionState.Loading;

    public bool IsReady => State == SectionState.Ready;

    public bool IsEmpty => State == SectionState.Empty;

    public bool IsFailed => State == SectionState.Failed;

    /// <summary>Opens the section's full list; null when the section already shows all it has.</summary>
    [ObservableProperty]
    private System.Windows.Input.ICommand? _showMoreCommand;

    public Task RefreshAsync()
    {
        return _loader.LoadAsync(_load);
    }

    [RelayCommand]
    private Task RetryAsync()
    {
        return RefreshAsync();
    }

    /// <summary>
    /// These properties have no setters and read the loader's state, so this method is how bindings
    /// learn that the state has moved.
    /// </summary>
    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(IsVisible));
    }
}
