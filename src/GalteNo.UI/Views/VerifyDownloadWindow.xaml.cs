/*
 * Runs a supplied verification delegate once the window loads, then swaps the progress ring for a
 * success or failure message. Closing the window cancels the shared token and disposes its source,
 * so a run still in flight is told to stop and its late result is dropped. Finished becomes true
 * once a result has been displayed, whether it passed or failed.
 */
using GalteNo.Common.Results;
using GalteNo.UI.Views.Modal;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WpfBrush = System.Windows.Media.Brush;

namespace GalteNo.UI.Views;

public partial class VerifyDownloadWindow : ModalWindow, IDisposable
{
    private readonly Func<CancellationToken, Task<Result>> _run;
    private readonly CancellationTokenSource _cancel = new();
    private bool _finished;

    public VerifyDownloadWindow(string gameTitle, string boxTitle, Func<CancellationToken, Task<Result>> run)
    {
        InitializeComponent();
        _run = run;
        HeaderSubtitle = gameTitle;
        BoxText.Text = boxTitle;
        Loaded += OnLoaded;
        // Cancel must come before Dispose, because cancelling a disposed CancellationTokenSource
        // throws ObjectDisposedException.
        Closed += (_, _) => { _cancel.Cancel(); Dispose(); };
    }

    public bool Finished => _finished;

    public void Dispose()
    {
        _cancel.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Uses async void because it is an event handler, so exceptions from the run are caught below
    /// rather than left to reach the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var result = await _run(_cancel.Token);
            if (_cancel.IsCancellationRequested) return; // the player closed us; do not reveal a result.
            Show(result);
        }
        catch (OperationCanceledException)
        {
            // closed before it finished; nothing to show.
        }
        catch (Exception ex)
        {
            // The verify path can throw exception types that are not expected, which would otherwise
            // kill the process. Anything that escapes is traced and shown as a calm failure instead.
            Trace.TraceWarning($"Verification failed unexpectedly: {ex.GetType().Name}: {ex.Message}");
            Show(Result.Failure(new Error("Verify.Unexpected", "بررسی با یک خطای پیش‌بینی‌نشده متوقف شد.")));
        }
    }

    /// <summary>
    /// Called for success and failure alike, so Finished and the Close button's new label and
    /// Primary look mean the run ended, not that it passed.
    /// </summary>
    private void Show(Result result)
    {
        _finished = true;
        Ring.Visibility = Visibility.Collapsed;
        ResultIcon.Visibility = Visibility.Visible;
        CloseButton.Content = "بستن";
        CloseButton.Appearance = Wpf.Ui.Controls.ControlAppearance.Primary;

        if (result.IsSuccess)
        {
            ResultIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24;
            ResultIcon.Foreground = (WpfBrush)FindResource("SuccessGreenBrush");
            HeadlineText.Text = "فایل‌ها سالم و کامل‌اند";
            DetailText.Text = "همه‌ی پارت‌ها پیدا شدند و آرشیو بدون خطا خوانده شد. از این نظر آماده‌ی نصب است.";
        }
        else
        {
            ResultIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ErrorCircle24;
            ResultIcon.Foreground = (WpfBrush)FindResource("ErrorRedBrush");
            HeadlineText.Text = "مشکلی پیدا شد";
            // For unexpected exceptions this is the fixed Verify.Unexpected text, and the
            // exception message goes only to the trace.
            DetailText.Text = result.Error.Message;
        }
    }

    /// <summary>
    /// Closing also raises Closed, which cancels a verification still running.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
