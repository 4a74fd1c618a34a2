using System.Windows;
using System.Windows.Threading;

namespace GalteNo.UI.Services;

/// <summary>
/// Big Picture mode as a window-level state. Entering or leaving raises Entering or
/// Leaving at once, then flips IsActive and raises Changed once the curtain has risen.
/// A request while a switch is still pending is ignored.
/// </summary>
internal sealed class BigPictureMode : IBigPictureMode
{
    /// <summary>
    /// The delay between Entering or Leaving and the actual flip of IsActive.
    /// </summary>
    private static readonly TimeSpan CurtainRises = TimeSpan.FromMilliseconds(420);
    private bool _pending;

    public bool IsActive { get; private set; }

    public event EventHandler? Changed;
    public event EventHandler? Entering;
    public event EventHandler? Leaving;

    public void Enter() => Request(true);

    public void Exit() => Request(false);

    private void Request(bool value)
    {
        // An Exit during a pending Enter is dropped, not queued; callers must request again after
        // Changed.
        if (IsActive == value || _pending) { return; }
        _pending = true;

        (value ? Entering : Leaving)?.Invoke(this, EventArgs.Empty);
        var timer = new DispatcherTimer { Interval = CurtainRises };
        timer.Tick += (_, _) =>
        {
            // Stopped first so each request flips state exactly once.
            timer.Stop();
            _pending = false;
            // Until here, IsActive still reports the old state.
            IsActive = value;
            Changed?.Invoke(this, EventArgs.Empty);
        };
        timer.Start();
    }
}
