/*
 * Shows the uninstall choice as a modal and exposes it as an awaitable task. Both choice buttons,
 * Cancel and RequestClose go through CloseWith, which completes the task once and tells Finish
 * whether an option was picked. Any other close resolves the task with null.
 */
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;
using System.Threading.Tasks;

namespace GalteNo.UI.Views;

public partial class UninstallConfirmationWindow : ModalWindow
{
    private readonly TaskCompletionSource<UninstallChoice?> _resultSource = new();
    private bool _resultSet;

    public UninstallConfirmationWindow(UninstallConfirmationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        HeaderSubtitle = viewModel.ContentTitle;
        // TrySetResult, not SetResult, because CloseWith may already have set the result when
        // Closed fires.
        Closed += (_, _) => _resultSource.TrySetResult(null);
    }

    // The chosen option; null when the window was closed or cancelled without a choice.
    public Task<UninstallChoice?> ResultAsync => _resultSource.Task;

    protected override void RequestClose() => CloseWith(null);

    private void OnGameOnlyClick(object sender, System.Windows.RoutedEventArgs e)
        => CloseWith(UninstallChoice.GameOnly);

    private void OnGameAndDownloadsClick(object sender, System.Windows.RoutedEventArgs e)
        => CloseWith(UninstallChoice.GameAndDownloads);

    private void OnCancelClick(object sender, System.Windows.RoutedEventArgs e)
        => CloseWith(null);

    private void CloseWith(UninstallChoice? result)
    {
        // Guards against a second call, such as RequestClose after a button click, because
        // SetResult on a completed task throws.
        if (_resultSet) return;
        _resultSet = true;
        _resultSource.SetResult(result);
        Finish(result.HasValue);
    }
}
