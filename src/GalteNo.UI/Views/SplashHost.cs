using System.Diagnostics;
using System.Windows.Threading;

namespace GalteNo.UI.Views;

/// <summary>
/// Runs the splash window on a thread of its own, so it keeps moving
/// while the application starts up on the main thread.
/// </summary>
public sealed class SplashHost
{
    private SplashWindow? _window;
    private Dispatcher? _dispatcher;

    /// <summary>
    /// Instances come only from Start.
    /// </summary>
    private SplashHost()
    {
    }

    public static SplashHost Start()
    {
        var host = new SplashHost();
        // This is set on first render, or in finally when the thread fails, so Start does not sit
        // out the timeout after a failure.
        using var ready = new ManualResetEventSlim(false);

        var thread = new Thread(() =>
        {
            try
            {
                host._window = new SplashWindow();
                // Captured on the splash thread; Post and Close send their work to it.
                host._dispatcher = Dispatcher.CurrentDispatcher;
                host._window.ContentRendered += (_, _) => ready.Set();
                host._window.Show();
                // This pumps until Close calls InvokeShutdown.
                Dispatcher.Run();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Trace.TraceWarning("The splash could not be shown: " + e.Message);
            }
            finally
            {
                ready.Set();
            }
        })
        {
            // A background thread does not keep the process alive if Close is never called.
            IsBackground = true,
            Name = "Splash",
        };

        // WPF windows need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // Wait until the splash is on screen, but never hold up the start for long.
        ready.Wait(TimeSpan.FromSeconds(5));
        return host;
    }

    public void SetStatus(string text) => Post(w => w.SetStatus(text));

    public void SetProgress(double fraction) => Post(w => w.SetProgress(fraction));

    public void FlushRender()
    {
    }

    public void Close()
    {
        var dispatcher = _dispatcher;

        // This is null if the splash thread failed or has not got this far; then there is nothing
        // to close.
        if (dispatcher is null)
            return;

        try
        {
            dispatcher.BeginInvoke(new Action(() =>
            {
                _window?.Close();
                // Shutting down ends Dispatcher.Run, and the splash thread exits.
                dispatcher.InvokeShutdown();
            }));
        }
        catch (InvalidOperationException)
        {
            // The splash thread is already gone.
        }
    }

    private void Post(Action<SplashWindow> action)
    {
        // Read once, since this may be called from any thread. Calls after shutdown has started
        // are dropped.
        var window = _window;
        var dispatcher = _dispatcher;

        if (window is null || dispatcher is null || dispatcher.HasShutdownStarted)
            return;

        try
        {
            dispatcher.BeginInvoke(new Action(() => action(window)));
        }
        catch (InvalidOperationException)
        {
            // The splash thread is already gone.
        }
    }
}
