using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Ocr;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Results = GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// Captures another window's frames via Windows.Graphics.Capture and forwards the user's
/// selected region to the OCR engine.
///
/// Frame handling
/// --------------
/// Frames are pulled via a free-threaded <see cref="Direct3D11CaptureFramePool"/>. For each frame the service:
/// <list type="bullet">
///   <item><description>skips recognition until the configured minimum interval has passed since the last one,</description></item>
///   <item><description>crops the user's region out of the frame into a tightly packed BGRA pixel buffer (<see cref="CopyFrame"/>), and</description></item>
///   <item><description>drops the frame if the OCR gate is held by an earlier frame.</description></item>
/// </list>
/// Recognition reports through <see cref="Recognized"/>, which carries the raw outcome.
/// <see cref="PauseRecognition"/> / <see cref="ResumeRecognition"/> gate recognition
/// without tearing down the Windows.Graphics session.
///
/// Resize handling
/// ---------------
/// When the captured window resizes, frames arrive at a new content size. We recreate the
/// pool at the new size and then signal <see cref="ContentSizeChanged"/>.
/// </summary>
public sealed class GameWindowCaptureService : IAsyncDisposable
{
    private const int FramePoolSize = 2;
    private const DirectXPixelFormat PixelFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;

    // Swapped under the OCR gate, so an in-flight recognition never meets a retired engine.
    private volatile IOcrEngine _engine;
    private readonly TimeSpan _minInterval;

    private readonly object _stateLock = new();
    private readonly SemaphoreSlim _ocrGate = new(1, 1);
    private volatile bool _useWords = true;

    private D3D11Interop.NativeDevice _nativeDevice;
    private IDirect3DDevice _direct3DDevice;
    private GraphicsCaptureItem _item;
    private Direct3D11CaptureFramePool _framePool;
    private GraphicsCaptureSession _session;
    private long _lastOcrStartTicks;
    private IntPtr _stagingTexture;
    private int _stagingWidth;
    private int _stagingHeight;
    private SizeInt32 _poolSize;
    private volatile bool _recognitionEnabled;
    private volatile bool _useLayout;
    private NormalizedCaptureRegion _region = NormalizedCaptureRegion.Full;
    private CaptureAreas _areas = CaptureAreas.Whole;
    private TaskCompletionSource<Results.Result<CapturedFrame>> _snapshotRequest;
    private OcrInputDump _dump;

    public GameWindowCaptureService(IOcrEngine engine, TimeSpan minInterval)
    {
        _engine = engine;
        _minInterval = minInterval;
    }

    /// <summary>
    /// Raised on the capture thread each time a captured frame is recognized – text, geometry, the
    /// content layout and confidences when the OCR engine provides them – or copying the frame fails,
    /// carrying the raw outcome.
    /// </summary>
    public event EventHandler<RecognitionResult> Recognized;

    /// <summary>
    /// Fires after the frame pool has been recreated because the captured content size differs from the
    /// previous value.
    /// </summary>
    public event EventHandler<(SizeInt32 OldSize, SizeInt32 NewSize)> ContentSizeChanged;

    /// <summary>Title bar text of the captured window, or <c>null</c> until capture has started.</summary>
    public string CapturedWindowName { get; private set; }

    /// <summary>The captured window's handle, or zero when it wasn't captured by handle.</summary>
    public IntPtr CapturedWindowHandle { get; private set; }

    /// <summary>Fractions of the captured window's content area to recognize (the bounding area when a group is armed).</summary>
    public NormalizedCaptureRegion Region
    {
        get
        {
            lock (_stateLock)
            {
                return _region;
            }
        }
        set
        {
            lock (_stateLock)
            {
                _region = value;
                _areas = CaptureAreas.FromSingle(value);
            }
        }
    }

    /// <summary>Every area of the recognition group.</summary>
    public CaptureAreas Areas
    {
        get
        {
            lock (_stateLock)
            {
                return _areas;
            }
        }
    }

    /// <summary>
    /// Builds a Windows.Graphics capture item and starts streaming frames. Captures the window identified by
    /// <paramref name="knownWindowHandle"/> when an item can be created for it; otherwise the user picks one.
    /// </summary>
    public async Task<Results.Result> StartAsync(IntPtr ownerWindowHandle, IntPtr knownWindowHandle = default)
    {
        GraphicsCaptureItem item = null;
        try
        {
            if (knownWindowHandle != IntPtr.Zero)
            {
                item = CaptureConsent.TryCreateForWindow(knownWindowHandle);
                // The handle is recorded only when an item was made from it. When the call falls
                // back to the picker, the handle stays zero.
                CapturedWindowHandle = item is null ? IntPtr.Zero : knownWindowHandle;
            }

            item ??= await CaptureConsent.PickAsync(ownerWindowHandle);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            return Results.Result.Failure(CaptureErrors.SetupFailed);
        }

        if (item is null)
        {
            return Results.Result.Failure(CaptureErrors.ConsentDeclined);
        }

        try
        {
            _nativeDevice = D3D11Interop.CreateDevice();
            _direct3DDevice = D3D11Interop.CreateDirect3DDevice(_nativeDevice.DxgiDevice);

            _item = item;
            CapturedWindowName = item.DisplayName;
            _poolSize = item.Size;
            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_direct3DDevice, PixelFormat, FramePoolSize, _poolSize);
            _session = _framePool.CreateCaptureSession(item);
            _session.IsCursorCaptureEnabled = false;
            _framePool.FrameArrived += OnFrameArrived;
            _session.StartCapture();
            return Results.Result.Success();
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            // Teardown releases whatever part of the device, pool or session was created before
            // the failure.
            await TeardownAsync().ConfigureAwait(false);
            return Results.Result.Failure(CaptureErrors.SetupFailed);
        }
    }

    /// <summary>Enables OCR of captured frames using a single armed region.</summary>
    public void BeginRecognition(
        NormalizedCaptureRegion region,
        bool withLayout = false,
        bool withWords = true)
    {
        BeginRecognition(CaptureAreas.FromSingle(region), withLayout, withWords);
    }

    /// <summary>
    /// Enables OCR of captured frames for the whole recognition group; the group's bounding region is
    /// cropped per frame, masked to its areas and forwarded with <see cref="Recognized"/>.
    /// </summary>
    public void BeginRecognition(
        CaptureAreas areas,
        bool withLayout = false,
        bool withWords = true)
    {
        ArgumentNullException.ThrowIfNull(areas);

        // The region and the areas are written together under the lock, so a frame never reads a
        // bounding region from one group alongside the areas of another.
        lock (_stateLock)
        {
            _areas = areas;
            _region = areas.Bounding;
        }

        _useLayout = withLayout;
        _useWords = withWords;
        // Recognition is enabled last, after the region and mode flags are set, so the first armed
        // frame sees the new settings.
        _recognitionEnabled = true;
    }

    /// <summary>
    /// Hot-swaps the recognition engine mid session. Waits for any in-flight OCR to finish first, so
    /// the retired engine is never touched afterwards and can be disposed safely.
    /// </summary>
    public async Task<IOcrEngine> SwapEngineAsync(IOcrEngine next)
    {
        ArgumentNullException.ThrowIfNull(next);

        // Taking the gate waits out any recognition in flight. Frames arriving meanwhile fail the
        // zero-wait try and are dropped.
        await _ocrGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var previous = _engine;
            _engine = next;
            return previous;
        }
        finally
        {
            _ocrGate.Release();
        }
    }

    /// <summary>
    /// Analyzes a single detached frame with the current engine, returning each recognized block with its
    /// fractional rectangle relative to the whole frame and its quality when the engine reports confidence.
    /// Waits on the OCR gate so it never interleaves with the live capture frames.
    /// </summary>
    public async Task<IReadOnlyList<(NormalizedCaptureRegion Rect, string Text, double? Quality)>> AnalyzeFrameAsync(
        CapturedFrame frame, CaptureAreas areas)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(areas);

        var active = areas.Active;
        var (cropX, cropY, width, height) = active.Bounding.ToPixels(frame.Width, frame.Height);
        byte[] pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            // This copies the crop out of a packed BGRA frame. Each row starts at (cropY + y) *
            // frame.Width + cropX pixels, times 4 bytes.
            Buffer.BlockCopy(frame.Pixels, ((cropY + y) * frame.Width + cropX) * 4, pixels, y * width * 4, width * 4);
        }

        active.ApplyMask(pixels, cropX, cropY, width, height, frame.Width, frame.Height);

        // The crop and mask are done before taking the gate, so the gate is held only for
        // recognition. While this call holds it, live frames are dropped, not queued.
        await _ocrGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The engine is read under the gate, so a swap cannot retire it while this call uses
            // it.
            var engine = _engine;
            var withConfidence = engine.ReportsConfidence;

            var result = await Task.Run(() => engine.RecognizeWithWords(
                new OcrFrame(pixels, width, height))).ConfigureAwait(false);

            if (result.IsFailure)
            {
                return [];
            }

            return result.Value.Blocks
                .Where(b => !string.IsNullOrWhiteSpace(b.Text) && b.Width > 0 && b.Height > 0)
                .Select(b => (
                    Rect: NormalizedCaptureRegion.FromCorners(
                        (double)(cropX + b.Left) / frame.Width,
                        (double)(cropY + b.Top) / frame.Height,
                        (double)(cropX + b.Right) / frame.Width,
                        (double)(cropY + b.Bottom) / frame.Height),
                    Text: b.Text.Trim(),
                    Quality: withConfidence ? b.Confidence : default(double?)))
                .ToList();
        }
        finally
        {
            _ocrGate.Release();
        }
    }

    /// <summary>
    /// Gates further recognition while keeping the WGC capture session alive.
    /// </summary>
    public void PauseRecognition() => _recognitionEnabled = false;

    /// <summary>Re-enables recognition after a <see cref="PauseRecognition"/> gate.</summary>
    public void ResumeRecognition() => _recognitionEnabled = true;

    /// <summary>
    /// Enables captures of every frame copied for OCR. Returns the directory written to. Diagnostic only:
    /// each capture runs on the frame thread.
    /// </summary>
    internal string EnableInputDump()
    {
        var dump = OcrInputDump.Create();
        _dump = dump;
        return dump.Directory;
    }

    /// <summary>
    /// Requests the next whole captured frame, completing with <see cref="CaptureErrors.NoFrame"/> when none
    /// arrives within <paramref name="timeout"/>. The request is consumed by the first frame to arrive,
    /// which is copied in full.
    /// </summary>
    public async Task<Results.Result<CapturedFrame>> CaptureSnapshotAsync(TimeSpan timeout)
    {
        var request = new TaskCompletionSource<Results.Result<CapturedFrame>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A newer request replaces an older one that has not yet been answered. The older task is
        // then completed only by its own timeout.
        Interlocked.Exchange(ref _snapshotRequest, request);

        using var cancellation = new CancellationTokenSource(timeout);
        // The timeout completes the request with NoFrame. TrySetResult makes it harmless if a
        // frame has already answered it.
        await using var registration = cancellation.Token.Register(
            () => request.TrySetResult(Results.Result.Failure<CapturedFrame>(CaptureErrors.NoFrame))).ConfigureAwait(false);

        return await request.Task.ConfigureAwait(false);
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        SizeInt32? newSizeToApply = null;
        Results.Result<CapturedFrame> copied = null;
        var claimed = false;

        // Every frame taken from the pool is disposed at the end of this block, so the pool can
        // hand out its buffers again; the OCR call below runs only on the copied bytes, after the
        // frame is released.
        using (var frame = sender.TryGetNextFrame())
        {
            if (frame is null) { return; }

            var contentSize = frame.ContentSize;

            // Note a resize now; the pool is recreated once this frame has been released.
            if (contentSize.Width != _poolSize.Width || contentSize.Height != _poolSize.Height)
            {
                newSizeToApply = contentSize;
            }

            // A pending snapshot request is taken atomically, so exactly one frame answers it,
            // even while recognition is paused. The snapshot always covers the full content area
            // and ignores the armed region.
            var pending = Interlocked.Exchange(ref _snapshotRequest, null);
            if (pending is not null)
            {
                pending.TrySetResult(CopyFrame(frame, NormalizedCaptureRegion.Full));
            }

            // On boot (_recognitionEnabled defaults to false) every arrived frame is dropped: OCR must
            // not run until a region has been selected and explicitly armed via BeginRecognition.
            if (_recognitionEnabled && TryEnterThrottle())
            {
                claimed = true;

                CaptureAreas areas;
                NormalizedCaptureRegion region;
                lock (_stateLock)
                {
                    areas = _areas;
                    region = _region;
                }

                try
                {
                    copied = CopyFrame(frame, region, areas);
                }
                catch
                {
                    _ocrGate.Release();
                    throw;
                }
            }
        }

        // A claimed frame already holds the OCR gate, acquired in TryEnterThrottle. The release in
        // finally keeps the gate from staying held if recognition or an event handler throws.
        if (claimed)
        {
            try
            {
                Recognize(copied);
            }
            finally
            {
                _ocrGate.Release();
            }
        }

        // The pool is recreated only after the frame has been disposed and OCR has finished, so
        // the frame being recreated is never one still in use.
        if (newSizeToApply is { } newSize)
        {
            ResizePool(newSize);
        }
    }

    private void Recognize(Results.Result<CapturedFrame> copied)
    {
        if (copied.IsFailure)
        {
            Recognized?.Invoke(this, new RecognitionResult(
                Results.Result.Failure<OcrOutcome>(copied.Error), 0, 0, 0, 0));
            return;
        }

        var frame = copied.Value;
        var ocrFrame = new OcrFrame(frame.Pixels, frame.Width, frame.Height);
        var result = _useLayout
            ? (_useWords ? _engine.RecognizeWithWords(ocrFrame) : _engine.RecognizeWithLayout(ocrFrame))
            : _engine.Recognize(ocrFrame);
        Recognized?.Invoke(this, new RecognitionResult(
            result, frame.CropX, frame.CropY, frame.ContentWidth, frame.ContentHeight)
        {
            Pixels = frame.Pixels,
            PixelsWidth = frame.Width,
            PixelsHeight = frame.Height
        });
    }

    private void ResizePool(SizeInt32 newSize)
    {
        var oldSize = _poolSize;

        lock (_stateLock)
        {
            // This return covers a pool already torn down. If Recreate fails, the size is left
            // unchanged and no event fires, so the next differing frame tries again.
            if (_framePool is null || _direct3DDevice is null) { return; }

            if (newSize.Width == _poolSize.Width && newSize.Height == _poolSize.Height) { return; }

            try
            {
                _framePool.Recreate(_direct3DDevice, PixelFormat, FramePoolSize, newSize);
                _poolSize = newSize;
            }
            catch (Exception e) when (e is COMException or ObjectDisposedException)
            {
                return;
            }
        }

        // The event fires outside the lock, so handlers can read Region or Areas without
        // deadlocking.
        ContentSizeChanged?.Invoke(this, (oldSize, newSize));
    }

    private bool TryEnterThrottle()
    {
        // The gate is tried without waiting. If an earlier frame or an AnalyzeFrameAsync call
        // holds it, this frame is dropped rather than queued, so capture never blocks.
        if (!_ocrGate.Wait(0)) { return false; }

        var now = Stopwatch.GetTimestamp();
        var sinceLastOcr = Stopwatch.GetElapsedTime(Volatile.Read(ref _lastOcrStartTicks), now);
        // A stored value of zero means no recognition has run yet, so the first armed frame skips
        // the interval check. For example, with a 500 ms interval, a frame arriving 300 ms after
        // the last start is dropped, and the gate taken above is released.
        if (Volatile.Read(ref _lastOcrStartTicks) != 0 && sinceLastOcr < _minInterval)
        {
            _ocrGate.Release();
            return false;
        }

        // The time is stamped when OCR starts, not when it ends, so a slow recognition does not
        // push the next one further back.
        Volatile.Write(ref _lastOcrStartTicks, now);
        return true;
    }

    private Results.Result<CapturedFrame> CopyFrame(
        Direct3D11CaptureFrame frame,
        NormalizedCaptureRegion region,
        CaptureAreas areas = null)
    {
        var width = frame.ContentSize.Width;
        var height = frame.ContentSize.Height;
        if (width <= 0 || height <= 0)
        {
            return Results.Result.Failure<CapturedFrame>(CaptureErrors.SetupFailed);
        }

        var texture = D3D11Interop.GetUnderlyingTexture(frame.Surface);
        var lockTaken = false;

        try
        {
            // The device and staging texture are used under the state lock, so teardown cannot
            // release them mid copy.
            Monitor.Enter(_stateLock, ref lockTaken);
            if (_framePool is null)
            {
                return Results.Result.Failure<CapturedFrame>(CaptureErrors.SetupFailed);
            }

            var (textureWidth, textureHeight) = D3D11Interop.GetTextureSize(texture);
            if (textureWidth <= 0 || textureHeight <= 0)
            {
                return Results.Result.Failure<CapturedFrame>(CaptureErrors.SetupFailed);
            }

            // The content size is clamped to the texture before the crop is worked out. For
            // example, content 1920x1080 in a 1600x900 texture yields a crop within 1600x900.
            width = Math.Min(width, textureWidth);
            height = Math.Min(height, textureHeight);

            // Frames can briefly arrive at a new ContentSize before the pool is recreated; clamping the
            // content size to the actual texture keeps the copy within bounds.
            EnsureStagingTexture(textureWidth, textureHeight);

            D3D11Interop.CopyResource(_nativeDevice.Context, _stagingTexture, texture);

            var (mapped, rowPitch) = D3D11Interop.MapRead(_nativeDevice.Context, _stagingTexture);
            try
            {
                var (cropX, cropY, cropWidth, cropHeight) = region.ToPixels(width, height);

                var rowBytes = cropWidth * 4;
                var pixels = new byte[rowBytes * cropHeight];

                for (var i = 0; i < cropHeight; i++)
                {
                    // Rows are read at rowPitch, which can be larger than width times 4 because of
                    // GPU row padding. Each row is packed tightly, so a 100-pixel-wide crop
                    // becomes 400 bytes per row no matter the pitch.
                    Marshal.Copy(
                        IntPtr.Add(mapped, (cropY + i) * (int)rowPitch + cropX * 4),
                        pixels,
                        i * rowBytes,
                        rowBytes);
                }

                // Snapshot copies pass no areas, so nothing is masked and the masked count is 0.
                var masked = areas?.ApplyMask(pixels, cropX, cropY, cropWidth, cropHeight, width, height) ?? 0;

                var detail = $"crop=({cropX},{cropY} {cropWidth}x{cropHeight}) " +
                             $"content={width}x{height} texture={textureWidth}x{textureHeight} " +
                             $"rowPitch={rowPitch} region=({region.Left:F4},{region.Top:F4} {region.Width:F4}x{region.Height:F4}) " +
                             $"masked={masked}px";
                _dump?.Save(pixels, cropWidth, cropHeight, detail);
                return Results.Result.Success(new CapturedFrame(
                    pixels, cropWidth, cropHeight, width, height, cropX, cropY));
            }
            finally
            {
                // Unmap runs even if the copy throws, so the staging texture is never left mapped
                // for the next frame.
                D3D11Interop.Unmap(_nativeDevice.Context, _stagingTexture);
            }
        }
        finally
        {
            if (lockTaken) { Monitor.Exit(_stateLock); }

            // GetUnderlyingTexture hands back a reference that this method owns and releases here
            // on every path.
            D3D11Interop.SafeRelease(texture);
        }
    }

    private void EnsureStagingTexture(int width, int height)
    {
        // The staging texture is reused while the size is unchanged. It is only replaced when the
        // texture size changes, for example after a resize.
        if (_stagingTexture != IntPtr.Zero && _stagingWidth == width && _stagingHeight == height)
        {
            return;
        }

        D3D11Interop.SafeRelease(_stagingTexture);
        _stagingTexture = D3D11Interop.CreateStagingTexture(_nativeDevice.Device, width, height);
        _stagingWidth = width;
        _stagingHeight = height;
    }

    public async Task StopAsync()
    {
        await TeardownAsync().ConfigureAwait(false);
    }

    private Task TeardownAsync()
    {
        // Recognition is disabled before the pool is dropped, so frames still arriving are not
        // armed for OCR.
        _recognitionEnabled = false;

        lock (_stateLock)
        {
            if (_framePool is not null) { _framePool.FrameArrived -= OnFrameArrived; }

            _session?.Dispose();
            _framePool?.Dispose();
            _session = null;
            _framePool = null;
            _item = null;
            _direct3DDevice = null;

            D3D11Interop.SafeRelease(_stagingTexture);
            _stagingTexture = IntPtr.Zero;
            _stagingWidth = 0;
            _stagingHeight = 0;
            _nativeDevice.Release();
            _nativeDevice = default;
        }

        // A waiting snapshot caller is completed with NoFrame now, rather than waiting for its
        // timeout.
        Interlocked.Exchange(ref _snapshotRequest, null)
            ?.TrySetResult(Results.Result.Failure<CapturedFrame>(CaptureErrors.NoFrame));
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await TeardownAsync().ConfigureAwait(false);
        // The gate is disposed only after teardown has unhooked the frame handler.
        _ocrGate.Dispose();
    }
}
