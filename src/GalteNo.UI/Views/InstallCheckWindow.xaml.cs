/*
 * Runs a caller-supplied check on load with a cancellation token and shows a spinner until it
 * returns. The spinner is then replaced by a headline, a detail, a healthy or warning icon, and
 * one button per suggested action. Clicking an action stores it in `Chosen` and finishes with
 * true, while the close button finishes with false and leaves `Chosen` null. Closing the window
 * cancels a running check and then disposes the token source.
 */
using System.Threading;
using System.Threading.Tasks;
using GalteNo.UI.Services;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// The focused window shown after installing from the store: a spinner while the checks run, then
/// one verdict — everything healthy (just close) or what is off with buttons to repair it.
/// </summary>
public partial class InstallCheckWindow : ModalWindow, System.IDisposable
{
    private readonly System.Func<CancellationToken, Task<InstallCheckResult>> _check;
    /// <summary>
    /// Cancelled and disposed by the `Closed` handler. It is owned by this window alone.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    public InstallCheckWindow(string gameTitle, System.Func<CancellationToken, Task<InstallCheckResult>> check)
    {
        InitializeComponent();
        _check = check;
        HeaderSubtitle = gameTitle;
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            // Cancel runs before `Dispose`, because calling `Cancel` on a disposed source throws
            // `ObjectDisposedException`.
            _cancel.Cancel();
            Dispose();
        };
    }

    /// <summary>The fix the user chose, once the window has closed.</summary>
    public InstallCheckAction? Chosen { get; private set; }

    public void Dispose()
    {
        _cancel.Dispose();
        System.GC.SuppressFinalize(this);
    }

    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var result = await _check(_cancel.Token);
            // If the window closed while the check ran, the result is dropped instead of being
            // written to the UI.
            if (!_cancel.IsCancellationRequested)
            {
                Show(result);
            }
        }
        catch (System.OperationCanceledException)
        {
        }
        catch (System.Exception ex)
        {
            // A check that cannot run must not leave the user staring at a spinner forever.
            System.Diagnostics.Trace.TraceWarning($"Install check failed unexpectedly: {ex.GetType().Name}: {ex.Message}");
            // The fallback is unhealthy and has no actions, so it shows the warning icon with only
            // the close button, styled as Primary.
            Show(new InstallCheckResult(false, "بررسی کامل نشد", "بررسی با یک خطای پیش‌بینی‌نشده متوقف شد.",
                System.Array.Empty<InstallCheckAction>()));
        }
    }

    private void Show(InstallCheckResult result)
    {
        Ring.Visibility = System.Windows.Visibility.Collapsed;
        ResultIcon.Visibility = System.Windows.Visibility.Visible;
        CloseButton.Content = "بستن";
        // When actions exist, the close button becomes Secondary, while the action buttons use
        // Primary or, when `IsDanger` is set, Danger.
        CloseButton.Appearance = result.Actions.Count == 0
            ? Wpf.Ui.Controls.ControlAppearance.Primary
            : Wpf.Ui.Controls.ControlAppearance.Secondary;
        HeadlineText.Text = result.Headline;
        DetailText.Text = result.Detail;
        ResultIcon.Symbol = result.IsHealthy
            ? Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24
            : Wpf.Ui.Controls.SymbolRegular.Warning24;
        // These brush keys must exist in the window's resources; `FindResource` throws if a key is
        // not found.
        ResultIcon.Foreground = (System.Windows.Media.Brush)FindResource(result.IsHealthy ? "SuccessGreenBrush" : "ErrorRedBrush");

        // The panel is cleared first so that calling `Show` again does not add a second set of
        // buttons.
        ActionsPanel.Children.Clear();
        foreach (var action in result.Actions)
        {
            var button = new Wpf.Ui.Controls.Button
            {
                Content = action.Text,
                Appearance = action.IsDanger ? Wpf.Ui.Controls.ControlAppearance.Danger : Wpf.Ui.Controls.ControlAppearance.Primary,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };
            button.Click += (_, _) =>
            {
                // `Chosen` is set before `Finish` so that the caller can read it once the window
                // has closed.
                Chosen = action;
                Finish(true);
            };
            ActionsPanel.Children.Add(button);
        }
    }

    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Finish(false);
    }
}
