using System.Diagnostics;
using System.Windows;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Common.Results;
using GalteNo.UI.Views.Modal;
using Wpf.Ui.Controls;

namespace GalteNo.UI.Views;

/// <summary>
/// Shows a game folder move's byte-by-byte progress and then its outcome.
/// Closing the window before the move has finished cancels it.
/// </summary>
public partial class MoveGameWindow : ModalWindow, IDisposable
{
    private readonly CancellationTokenSource _cancel = new();
    private readonly Func<IProgress<MoveProgress>, CancellationToken, Task<Result<MoveOutcome>>> _run;
    private bool _finished;

    public MoveGameWindow(string game, Func<IProgress<MoveProgress>, CancellationToken, Task<Result<MoveOutcome>>> run)
    {
        InitializeComponent();
        _run = run;
        HeaderSubtitle = game;
        Loaded += OnLoaded;
        // The move may still be running when the window closes; cancelling the token stops it,
        // then the source is disposed.
        Closed += (_, _) =>
        {
            // Closing early cancels the move.
            if (!_finished)
            {
                _cancel.Cancel();
            }

            Dispose();
        };
    }

    /// <summary>
    /// Releases the window's <see cref="CancellationTokenSource"/>.
    /// </summary>
    public void Dispose()
    {
        _cancel.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs the move once the window is shown, so progress reports have visible controls to update.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Progress raises its callback on the thread that created it, here the UI thread, so the
        // controls can be set directly.
        var progress = new Progress<MoveProgress>(report =>
        {
            // A zero total would divide by zero, so the bar stays at 0. Example: 512 of 2048 bytes
            // gives 25.
            Bar.Value = report.TotalBytes > 0 ? report.CopiedBytes * 100.0 / report.TotalBytes : 0;
            HeadlineText.Text = $"در حال کپی… {PersianFormat.Bytes(report.CopiedBytes)} از {PersianFormat.Bytes(report.TotalBytes)}";
        });

        try
        {
            var result = await _run(progress, _cancel.Token);
            Show(result);
        }
        catch (OperationCanceledException)
        {
            // The window is closing; the move was asked to stop, not to fail.
        }
        catch (Exception exception)
        {
            // A raw exception escaping an async-void event handler could
            // terminate the process, so it is shown as a failed move instead.
            Trace.TraceWarning($"Game move failed unexpectedly: {exception.GetType().Name}: {exception.Message}");
            Show(Result.Failure<MoveOutcome>(new Error(
                "Move.Unexpected",
                "انتقال با یک خطای پیش‌بینی‌نشده متوقف شد؛ بازی سر جای خودش است.")));
        }
    }

    private void Show(Result<MoveOutcome> result)
    {
        // Marked finished first so a later close no longer cancels a move that already ended.
        _finished = true;
        Ring.Visibility = Visibility.Collapsed;
        Bar.Visibility = Visibility.Collapsed;
        ResultIcon.Visibility = Visibility.Visible;
        CloseButton.Content = "بستن";
        CloseButton.Appearance = ControlAppearance.Primary;

        if (result.IsSuccess)
        {
            ResultIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24;
            ResultIcon.Foreground = (System.Windows.Media.Brush)FindResource("SuccessGreenBrush");
            HeadlineText.Text = "بازی منتقل شد";
            // The move can succeed while the old folder stays behind; the message then tells the
            // user to remove it.
            DetailText.Text = result.Value.OldFolderRemoved
                ? $"بازی حالا در «{result.Value.NewPath}» است و پوشه‌ی قبلی پاک شد."
                : $"بازی حالا در «{result.Value.NewPath}» است، ولی پوشه‌ی قبلی پاک نشد (فایلی باز بود). می‌توانید خودتان پاکش کنید.";
        }
        else
        {
            ResultIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ErrorCircle24;
            ResultIcon.Foreground = (System.Windows.Media.Brush)FindResource("ErrorRedBrush");
            HeadlineText.Text = "انتقال انجام نشد";
            DetailText.Text = result.Error.Message;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
