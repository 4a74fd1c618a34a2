using System.Windows;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;
using Button = Wpf.Ui.Controls.Button;

namespace GalteNo.UI.Views;

/// <summary>
/// Add an external game. The ViewModel does the work; this code-behind only
/// closes the window when the ViewModel asks for it.
/// </summary>
public partial class AddExternalGameWindow
{
    private readonly AddExternalGameViewModel _viewModel;

    public AddExternalGameWindow(AddExternalGameViewModel viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.CloseRequested += OnCloseRequested;
        Closed += (_, _) => viewModel.CloseRequested -= OnCloseRequested;
    }

    /// <summary>True when the game was added.</summary>
    public bool Added { get; private set; }

    /// <summary>
    /// The flag is stored before Finish so callers reading Added after the window closes see the
    /// result.
    /// </summary>
    private void OnCloseRequested(object? sender, bool added)
    {
        Added = added;
        Finish(added);
    }

    /// <summary>
    /// Routes closes that do not come from the ViewModel through CancelCommand, so the ViewModel
    /// decides the outcome.
    /// </summary>
    protected override void RequestClose() => _viewModel.CancelCommand.Execute(null);
}
