namespace GalteNo.TranslationAgent.Capture;

using GalteNo.Domain.Translation;

public sealed partial class GameWindowCaptureService
{
    /// <summary>
    /// The still-timer tick: once the scene has stopped changing for <see cref="StillAfter"/>,
    /// the last frame that was kept unread is recognised, so text that appears and then holds
    /// still is read even though no new frame arrives.
    /// </summary>
    private void ReadStillFrame()
    {
        if (!_recognitionEnabled || _stopping)
        {
            return;
        }

        // Nothing kept since the last read: the throttle is not spent on it.
        lock (_gpuLock)
        {
            if (!_hasKept)
            {
                return;
            }
        }

        var since = System.Diagnostics.Stopwatch.GetElapsedTime(Volatile.Read(ref _lastFrameTicks));
        if (Volatile.Read(ref _lastFrameTicks) == 0 || since < StillAfter || !TryEnterThrottle())
        {
            return;
        }

        try
        {
            CaptureAreas areas;
            NormalizedCaptureRegion region;
            lock (_stateLock)
            {
                areas = _areas;
                region = _region;
            }

            var kept = ReadKept(region, areas);
            if (kept is not null)
            {
                Recognize(kept);
            }
        }
        finally
        {
            _ocrGate.Release();
        }
    }
}
