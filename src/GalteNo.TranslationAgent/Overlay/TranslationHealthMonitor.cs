using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// Watches how the translator is doing and sums it up for the overlay's status line: blank
/// while translations come back in good time, a short Persian note when they fail in a row or
/// turn slow. Safe to call from any thread.
/// </summary>
internal sealed class TranslationHealthMonitor
{
    /// <summary>Failures in a row before the status line says so.</summary>
    internal const int FailuresBeforeNotice = 3;

    /// <summary>A translation slower than this counts as slow.</summary>
    internal static readonly TimeSpan SlowAfter = TimeSpan.FromSeconds(4);

    private readonly object _gate = new();
    private int _failuresInRow;
    private Error? _lastError;
    private bool _slow;

    public void RecordSuccess(TimeSpan elapsed)
    {
        lock (_gate)
        {
            _failuresInRow = 0;
            _lastError = null;
            _slow = elapsed > SlowAfter;
        }
    }

    public void RecordFailure(Error error)
    {
        lock (_gate)
        {
            _failuresInRow++;
            _lastError = error;
        }
    }

    /// <summary>The summary to show, or null while the translator is healthy.</summary>
    public string? Status
    {
        get
        {
            lock (_gate)
            {
                if (_failuresInRow >= FailuresBeforeNotice && _lastError is { } error)
                {
                    return $"ترجمه انجام نمی‌شود ({_failuresInRow} خطای پیاپی): {error.Message}";
                }

                return _slow ? "سرویس ترجمه کند پاسخ می‌دهد" : null;
            }
        }
    }
}
