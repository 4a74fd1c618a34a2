using System.Windows.Input;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// The mobile+OTP sign-in prompt. The form itself is <see cref="LoginViewModel"/>'s job;
/// this class only wires the Enter key and the window chrome, and reports back
/// whether the user signed in (see <see cref="SignedIn"/>).
/// </summary>
public partial class LoginWindow : ModalWindow
{
    private readonly LoginViewModel _viewModel;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        // Unsubscribed again on Closed, so the view model does not keep this window alive or call
        // Finish on a closed window.
        viewModel.CloseRequested += OnCloseRequested;

        // Focus waits for Loaded because the box cannot take keyboard focus before it is in a
        // displayed tree.
        Loaded += (_, _) => MobileBox.Focus();
        Closed += (_, _) => viewModel.CloseRequested -= OnCloseRequested;
    }

    /// <summary>
    /// The value the view model passed with its last
    /// <see cref="LoginViewModel.CloseRequested"/>.
    /// </summary>
    public bool SignedIn { get; private set; }

    private void OnCloseRequested(object? sender, bool signedIn)
    {
        SignedIn = signedIn;
        Finish(signedIn);
    }

    /// <summary>
    /// Closing through the chrome goes through the cancel command, so the view model raises
    /// CloseRequested with its own result.
    /// </summary>
    protected override void RequestClose() => _viewModel.CancelCommand.Execute(null);

    // Enter submits the current step.
    private void OnMobileKeyDown(object sender, KeyEventArgs e)
    {
        // CanExecute is checked first so Enter does nothing while the command is disabled, and the
        // key stays unhandled then.
        if (e.Key == Key.Enter && _viewModel.SendCodeCommand.CanExecute(null))
        {
            _viewModel.SendCodeCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>A PasswordBox does not bind its text, so the view model is handed each change.</summary>
    private void OnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        => _viewModel.Password = ((System.Windows.Controls.PasswordBox)sender).Password;

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _viewModel.VerifyCommand.CanExecute(null))
        {
            _viewModel.VerifyCommand.Execute(null);
            e.Handled = true;
        }
    }
}
