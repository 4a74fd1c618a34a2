#nullable disable
namespace GalteNo.TranslationAgent.Capture;

using System.Runtime.InteropServices;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Ocr;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

/// <summary>
/// Frame source: the GPU capture pipeline read back to the CPU.
/// <list type="bullet">
///   <item><see cref="Direct3D11CaptureFramePool.CreateFreeThreaded"/> + events, never
///   <c>TryGetNextFrame</c> in a loop;</item>
///   <item><c>IsCursorCaptureEnabled = false</c> — frames are captured without the mouse;</item>
///   <item><see cref="DirectXPixelFormat.B8G8R8A8UIntNormalized"/> for the CPU readback;</item>
///   <item>Crops are taken from <see cref="Direct3D11CaptureFrame.ContentSize"/>, clamped
///   to the texture size; resolution is never capped, and the frame is cropped
///   before it is handed to the OCR engine;</item>
///   <item>When the content size changes, the frame pool is recreated with the new size.</item>
/// </list>
/// Cleanup uses <see cref="Direct3D11CaptureFramePool.Dispose"/>.
/// </summary>
public sealed partial class GameWindowCaptureService : IAsyncDisposable
{
    /// <summary>
    /// Post-change "still" settle window.
    /// </summary>
    private static readonly TimeSpan StillAfter = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Two buffers let a frame be delivered while the previous one is still in use.
    /// </summary>
    private const int FramePoolSize = 2;
    private const DirectXPixelFormat PixelFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;

    /// <summary>
    /// Volatile because SwapEngineAsync replaces it while frames read it.
    /// </summary>
    private volatile IOcrEngine _engine;
    private readonly TimeSpan _minInterval;

    // ---- GPU pipeline ----
    private D3D11Interop.NativeDevice _nativeDevice;
    private IDirect3DDevice _direct3DDevice;
    private GraphicsCaptureItem _item;
    private Direct3D11CaptureFramePool _framePool;
    private GraphicsCaptureSession _session;
    /// <summary>
    /// Zero means no recognition has started yet.
    /// </summary>
    private long _lastOcrStartTicks;
    private IntPtr _stagingTexture;
    private int _stagingWidth;
    private int _stagingHeight;
    private SizeInt32 _poolSize;

    private volatile bool _recognitionEnabled;
    private volatile bool _useWords = true;
    private NormalizedCaptureRegion _region = NormalizedCaptureRegion.Full;
    private CaptureAreas _areas = CaptureAreas.Whole;
    private volatile bool _useLayout;

    /// <summary>
    /// A pending full-frame request. Created by <see cref="CaptureSnapshotAsync"/>
    /// and resolved by the next arriving frame, independent of the recognition
    /// flag and throttle, so the region preview updates even while recognition
    /// is off.
    /// </summary>
    private TaskCompletionSource<Result<CapturedFrame>> _snapshotRequest;

    /// <summary>
    /// The debug input-dump session, created on <see cref="EnableInputDump"/>.
    /// Each frame copied out of the pool is saved together with its crop details.
    /// </summary>
    private OcrInputDump _dump;

    // ---- Last frame that was not recognized ----
    private IntPtr _keptTexture;
    private int _keptWidth;
    private int _keptHeight;
    private int _keptContentWidth;
    private int _keptContentHeight;
    private bool _hasKept;
    private long _lastFrameTicks;
    private Timer _stillTimer;
    private volatile bool _stopping;
    private readonly object _stateLock = new();
    /// <summary>
    /// Capacity one: at most one recognition, analysis or engine swap at a time.
    /// </summary>
    private readonly SemaphoreSlim _ocrGate = new(1, 1);

    // Serializes use of the D3D11 immediate context and of the staging and
    // kept textures, none of which are thread-safe.
    private readonly object _gpuLock = new();

    public GameWindowCaptureService(IOcrEngine engine, TimeSpan minInterval)
    {
        _engine = engine;
        _minInterval = minInterval;
    }

    public event EventHandler<RecognitionResult> Recognized;

    public event EventHandler<(SizeInt32 Before, SizeInt32 After)> ContentSizeChanged;

    public string CapturedWindowName { get; private set; }

    public nint CapturedWindowHandle { get; private set; }

    public NormalizedCaptureRegion Region
    {
        get { lock (_stateLock) { return _region; } }
        // Setting Region replaces any multi-area setup with that single area.
        set { lock (_stateLock) { _region = value; _areas = CaptureAreas.FromSingle(value); } }
    }

    public CaptureAreas Areas
    {
        get { lock (_stateLock) { return _areas; } }
    }

    /// <summary>
    /// Create the item and start the session.
    /// Precondition: <paramref name="ownerWindowHandle"/> must already be the main
    /// window and visible — the picker is shown against it.
    /// </summary>
    public async Task<Result> StartAsync(nint ownerWindowHandle, nint knownWindowHandle = 0)
    {
        // Reset so a restart after StopAsync handles frames again.
        _stopping = false;

        GraphicsCaptureItem item = null;
        try
        {
            if (knownWindowHandle != IntPtr.Zero)
            {
                // A known handle is tried first; if no item can be made, the picker is shown and
                // the handle stays zero.
                item = CaptureConsent.TryCreateForWindow(knownWindowHandle);
                CapturedWindowHandle = item == null ? IntPtr.Zero : knownWindowHandle;
            }

            if (item == null)
            {
                item = await CaptureConsent.PickAsync(ownerWindowHandle);
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return Result.Failure(CaptureErrors.SetupFailed);
        }

        if (item == null)
        {
            return Result.Failure(CaptureErrors.ConsentDeclined);
        }

        try
        {
            _nativeDevice = D3D11Interop.CreateDevice();
            _direct3DDevice = D3D11Interop.CreateDirect3DDevice(_nativeDevice.DxgiDevice);

            _item = item;
            CapturedWindowName = item.DisplayName;
            // The pool size is what later frame content sizes are compared against to detect a
            // resize.
            _poolSize = item.Size;

            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _direct3DDevice,
                PixelFormat,
                FramePoolSize,
                _poolSize);

            _session = _framePool.CreateCaptureSession(item);
            _session.IsCursorCaptureEnabled = false;

            // Subscribed before StartCapture so the first frame has a handler.
            _framePool.FrameArrived += OnFrameArrived;
            _session.StartCapture();
            return Result.Success();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // Teardown releases whatever part of the pipeline was created before the failure.
            await TeardownAsync().ConfigureAwait(false);
            return Result.Failure(CaptureErrors.SetupFailed);
        }
    }

    public void BeginRecognition(NormalizedCaptureRegion region, bool withLayout = false, bool withWords = true)
    {
        BeginRecognition(CaptureAreas.FromSingle(region), withLayout, withWords);
    }

    /// <summary>
    /// Turn recognition on for the session's areas: their bounding box
    /// crops the frame (less per-frame CPU), the areas mask within
    /// it, and <paramref name="withLayout"/> selects the OCR mode.
    /// </summary>
    public void BeginRecognition(CaptureAreas areas, bool withLayout = false, bool withWords = true)
    {
        ArgumentNullException.ThrowIfNull(areas);

        lock (_stateLock)
        {
            // The region becomes the areas' bounding box: the copy crops to it and the areas mask
            // inside it.
            _areas = areas;
            _region = areas.Bounding;
        }

        _useLayout = withLayout;
        _useWords = withWords;
        // Enabling is written last. Being volatile, it is published after the layout and words
        // flags, so a frame that sees it also sees them.
        _recognitionEnabled = true;
        EnsureStillTimer();
    }

    /// <summary>
    /// Swap in a different engine and return the old one for the caller to
    /// dispose — the OCR-language switch without tearing down the capture
    /// session. Taking the OCR gate makes the swap wait for any in-flight
    /// recognition, so no frame is ever run through a half-built or
    /// already-disposed engine: frames after the swap use the new engine.
    /// </summary>
    public async Task<IOcrEngine> SwapEngineAsync(IOcrEngine next)
    {
        ArgumentNullException.ThrowIfNull(next);

        await _ocrGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The old engine is returned, not disposed; the caller owns its disposal.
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
    /// Run OCR on the given frame across the active areas and return every
    /// recognized block in full-window coordinates. Takes the OCR gate, so it
    /// never interleaves with the live recognition or an engine swap. OCR
    /// failures return an empty list.
    /// </summary>
    public async Task<IReadOnlyList<(NormalizedCaptureRegion Box, string Text, double? Confidence)>> AnalyzeFrameAsync(
        CapturedFrame frame,
        CaptureAreas areas)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(areas);

        var crop = areas.Active;
        var (cropX, cropY, cropWidth, cropHeight) = crop.Bounding.ToPixels(frame.Width, frame.Height);

        var pixels = new byte[cropWidth * cropHeight * 4];
        for (var row = 0; row < cropHeight; row++)
        {
            // frame.Width is used as the row stride, so the frame must be uncropped, as snapshot
            // frames are. Example: width 1920, cropX 100, cropY 50 puts row 0 at byte
            // (50*1920+100)*4 = 384400.
            Buffer.BlockCopy(
                frame.Pixels,
                ((cropY + row) * frame.Width + cropX) * 4,
                pixels,
                row * cropWidth * 4,
                cropWidth * 4);
        }

        // Mask outside the areas before recognition.
        crop.ApplyMask(pixels, cropX, cropY, cropWidth, cropHeight, frame.Width, frame.Height);

        // Copying and masking happen before the gate, so only the OCR call itself is serialized.
        await _ocrGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Words, not layout: a wrapped sentence is one block whose text
            // contains newlines.
            var engine = _engine;
            var confident = engine.ReportsConfidence;
            // Task.Run keeps the synchronous OCR off the caller's thread.
            var outcome = await Task.Run(() => engine.RecognizeWithWords(
                new OcrFrame(pixels, cropWidth, cropHeight, 0, 0))).ConfigureAwait(false);
            if (outcome.IsFailure)
            {
                return Array.Empty<(NormalizedCaptureRegion, string, double?)>();
            }

            return outcome.Value.Blocks
                .Where(b => !string.IsNullOrWhiteSpace(b.Text) && b.Width > 0 && b.Height > 0)
                .Select(b => (
                    Box: NormalizedCaptureRegion.FromCorners(
                        (cropX + b.Left) / (double)frame.Width,
                        (cropY + b.Top) / (double)frame.Height,
                        (cropX + b.Right) / (double)frame.Width,
                        (cropY + b.Bottom) / (double)frame.Height),
                    Text: b.Text.Trim(),
                    Confidence: confident ? (double?)b.Confidence : null))
                .ToList();
        }
        finally
        {
            _ocrGate.Release();
        }
    }

    public void PauseRecognition()
    {
        // Only the flag changes; the still timer keeps running and frames keep being kept.
        _recognitionEnabled = false;
    }

    public void ResumeRecognition()
    {
        _recognitionEnabled = true;
        EnsureStillTimer();
    }

    /// <summary>Start dumping the engine's input frames; returns the directory.</summary>
    internal string EnableInputDump()
    {
        var dump = OcrInputDump.Create();
        _dump = dump;
        return dump.Directory;
    }

    /// <summary>
    /// The live game's current full frame for the region-tab thumbnail,
    /// bypassing the recognition gate entirely. Capture only delivers frames
    /// when the content changes, so the frame is requested and awaited
    /// rather than polled: the next arriving frame resolves the request.
    /// When no frame arrives within <paramref name="timeout"/>, the result is
    /// <c>CaptureErrors.NoFrame</c>.
    /// </summary>
    public async Task<Result<CapturedFrame>> CaptureSnapshotAsync(TimeSpan timeout)
    {
        // Continuations run asynchronously, so the awaiting caller never resumes inline inside
        // TrySetResult. That call happens on the frame-arrival thread while the frame and the GPU
        // lock are in use.
        var request = new TaskCompletionSource<Result<CapturedFrame>>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // A newer request replaces an older one.
        Interlocked.Exchange(ref _snapshotRequest, request);

        using var cancellation = new CancellationTokenSource(timeout);
        // TrySetResult lets a frame and the timeout race: whichever comes first wins and the other
        // is a no-op. Disposing the registration on return stops a late timeout callback.
        await using var _ = cancellation.Token.Register(
            () => request.TrySetResult(Result.Failure<CapturedFrame>(CaptureErrors.NoFrame))).ConfigureAwait(false);

        return await request.Task.ConfigureAwait(false);
    }

    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        Result<CapturedFrame> copied = null;
        var recognize = false;
        SizeInt32? contentChanged = null;

        using (var frame = sender.TryGetNextFrame())
        {
            // Frames arriving after stop are dropped; the using block still disposes them.
            if (frame == null || _stopping)
            {
                return;
            }

            var content = frame.ContentSize;
            if (content.Width != _poolSize.Width || content.Height != _poolSize.Height)
            {
                contentChanged = content;
            }

            // Recorded unconditionally: frame recency matters even while
            // recognition is off.
            Volatile.Write(ref _lastFrameTicks, System.Diagnostics.Stopwatch.GetTimestamp());

            // A pending snapshot request is resolved by this frame,
            // independent of the recognition flag and throttle.
            var pending = Interlocked.Exchange(ref _snapshotRequest, null);
            if (pending != null)
            {
                // Full region and no areas, so the snapshot is the whole content, unmasked. It is
                // copied before the recognition copy, and both reuse the staging texture under the
                // GPU lock.
                pending.TrySetResult(CopyFrame(frame, NormalizedCaptureRegion.Full));
            }

            if (_recognitionEnabled && TryEnterThrottle())
            {
                recognize = true;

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

                // This frame is being recognized, so the kept frame is stale.
                lock (_gpuLock)
                {
                    _hasKept = false;
                }
            }
            else
            {
                // Every frame not sent to OCR is kept, whether recognition is off, throttled or
                // busy. A still scene can then still be read after the last change.
                KeepUnread(frame);
            }
        }

        // Recognition runs only after the using block has disposed the frame, so the pool frame is
        // not held during OCR.
        if (recognize)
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

        // Recreate the pool only after the frame has been released.
        if (contentChanged.HasValue)
        {
            ResizePool(contentChanged.Value);
        }
    }

    /// <summary>
    /// Copy a frame that was not recognized into the persistent kept texture,
    /// so a still scene can be read later through <see cref="ReadKept"/>.
    /// </summary>
    private void KeepUnread(Direct3D11CaptureFrame frame)
    {
        var contentWidth = frame.ContentSize.Width;
        var contentHeight = frame.ContentSize.Height;
        // Zero-sized content has nothing to keep.
        if (contentWidth <= 0 || contentHeight <= 0)
        {
            return;
        }

        var texture = D3D11Interop.GetUnderlyingTexture(frame.Surface);
        try
        {
            var (textureWidth, textureHeight) = D3D11Interop.GetTextureSize(texture);
            if (textureWidth <= 0 || textureHeight <= 0)
            {
                return;
            }

            lock (_gpuLock)
            {
                // After teardown the context is zero, so no copy is made.
                if (_stopping || _nativeDevice.Context == IntPtr.Zero)
                {
                    return;
                }

                // The kept texture is reallocated only when the texture size changes.
                if (_keptTexture == IntPtr.Zero || _keptWidth != textureWidth || _keptHeight != textureHeight)
                {
                    D3D11Interop.SafeRelease(_keptTexture);
                    _keptTexture = D3D11Interop.CreateStagingTexture(_nativeDevice.Device, textureWidth, textureHeight);
                    _keptWidth = textureWidth;
                    _keptHeight = textureHeight;
                }

                D3D11Interop.CopyResource(_nativeDevice.Context, _keptTexture, texture);

                // The content size is clamped to the texture so later crops stay inside the copied
                // data.
                _keptContentWidth = Math.Min(contentWidth, textureWidth);
                _keptContentHeight = Math.Min(contentHeight, textureHeight);
                _hasKept = true;
            }
        }
        finally
        {
            D3D11Interop.SafeRelease(texture);
        }
    }

    /// <summary>
    /// Start the still-frame timer once; it fires every 200 ms.
    /// </summary>
    private void EnsureStillTimer()
    {
        lock (_stateLock)
        {
            // Created once under the lock; it stays until teardown disposes it.
            _stillTimer ??= new Timer(
                _ => ReadStillFrame(),
                null,
                TimeSpan.FromMilliseconds(200),
                TimeSpan.FromMilliseconds(200));
        }
    }

    /// <summary>
    /// The kept frame, cropped to the region and masked to the areas; null when
    /// nothing new has been kept since the last read.
    /// </summary>
    private Result<CapturedFrame> ReadKept(NormalizedCaptureRegion region, CaptureAreas areas)
    {
        // _hasKept is cleared under the same lock that sets it, so each kept frame is read at most
        // once. Null, not a failure, means nothing new.
        lock (_gpuLock)
        {
            if (_stopping || !_hasKept || _keptTexture == IntPtr.Zero || _nativeDevice.Context == IntPtr.Zero)
            {
                return null;
            }

            _hasKept = false;

            var (mappedData, rowPitch) = D3D11Interop.MapRead(_nativeDevice.Context, _keptTexture);
            try
            {
                // The crop is sized against the kept content size, not the texture, so padding
                // beyond the content is never read.
                var (cropX, cropY, cropWidth, cropHeight) = region.ToPixels(_keptContentWidth, _keptContentHeight);
                var pixels = new byte[cropWidth * 4 * cropHeight];
                var stride = cropWidth * 4;

                for (var row = 0; row < cropHeight; row++)
                {
                    // Rows are addressed by rowPitch, not width*4, because the mapped texture can
                    // pad each row.
                    Marshal.Copy(
                        IntPtr.Add(mappedData, ((cropY + row) * (int)rowPitch) + (cropX * 4)),
                        pixels,
                        row * stride,
                        stride);
                }

                areas.ApplyMask(pixels, cropX, cropY, cropWidth, cropHeight, _keptContentWidth, _keptContentHeight);

                return Result.Success(new CapturedFrame(
                    pixels,
                    cropWidth,
                    cropHeight,
                    _keptContentWidth,
                    _keptContentHeight,
                    cropX,
                    cropY));
            }
            finally
            {
                D3D11Interop.Unmap(_nativeDevice.Context, _keptTexture);
            }
        }
    }

    private void Recognize(Result<CapturedFrame> copied)
    {
        if (copied.IsFailure)
        {
            // A copy failure is still reported, with zero crop and content sizes, so listeners see
            // every attempt.
            Recognized?.Invoke(
                this,
                new RecognitionResult(
                    Result.Failure<OcrOutcome>(copied.Error),
                    0,
                    0,
                    0,
                    0));
            return;
        }

        var crop = copied.Value;
        var frame = new OcrFrame(
            crop.Pixels,
            crop.Width,
            crop.Height,
            0,
            0);

        // Layout mode reads word or layout blocks; otherwise plain recognition.
        var useLayout = _useLayout;
        // Words applies only in layout mode. Layout with words uses RecognizeWithWords, layout
        // alone uses RecognizeWithLayout, and without layout plain Recognize is used whatever
        // _useWords says.
        var outcome = useLayout
            ? (_useWords
                ? _engine.RecognizeWithWords(frame)
                : _engine.RecognizeWithLayout(frame))
            : _engine.Recognize(frame);

        // Handlers run on the frame-arrival thread while the OCR gate is still held. Blocking
        // inside a handler on SwapEngineAsync or AnalyzeFrameAsync never completes, because the
        // gate is released only after this call returns.
        Recognized?.Invoke(
            this,
            new RecognitionResult(
                outcome,
                crop.CropX,
                crop.CropY,
                crop.ContentWidth,
                crop.ContentHeight)
                {
                    Pixels = crop.Pixels,
                    PixelsWidth = crop.Width,
                    PixelsHeight = crop.Height,
                });
    }

    private void ResizePool(SizeInt32 newSize)
    {
        var before = _poolSize;
        lock (_stateLock)
        {
            if (_framePool == null || _direct3DDevice == null)
            {
                return;
            }

            // Several frames may report the same new size before the recreate lands; only the
            // first recreates the pool.
            if (newSize.Width == _poolSize.Width && newSize.Height == _poolSize.Height)
            {
                return;
            }

            try
            {
                _framePool.Recreate(_direct3DDevice, PixelFormat, FramePoolSize, newSize);
                _poolSize = newSize;
            }
            catch (Exception ex) when (ex is COMException or ObjectDisposedException)
            {
                // _poolSize is left unchanged and no event is raised, so the next frame with the
                // new size tries the recreate again.
                return;
            }
        }

        // Raised outside _stateLock, so handlers may read Region or Areas without deadlocking.
        ContentSizeChanged?.Invoke(this, (before, newSize));
    }

    private bool TryEnterThrottle()
    {
        // The gate is taken without waiting, and on success it stays held: OnFrameArrived releases
        // it after Recognize returns. Frames that arrive during a recognition fail here and go to
        // KeepUnread.
        if (!_ocrGate.Wait(0))
        {
            return false;
        }

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(Volatile.Read(ref _lastOcrStartTicks), now);
        // A zero start stamp means no recognition has run yet, so the first frame always passes
        // the interval check.
        if (Volatile.Read(ref _lastOcrStartTicks) != 0 && elapsed < _minInterval)
        {
            _ocrGate.Release();
            return false;
        }

        // The start is stamped, not the end, so _minInterval spaces out recognition starts. A long
        // OCR uses up the whole interval.
        Volatile.Write(ref _lastOcrStartTicks, now);
        return true;
    }

    private Result<CapturedFrame> CopyFrame(Direct3D11CaptureFrame frame, NormalizedCaptureRegion region, CaptureAreas areas = null)
    {
        lock (_gpuLock)
        {
            if (_stopping || _nativeDevice.Context == IntPtr.Zero)
            {
                return Result.Failure<CapturedFrame>(CaptureErrors.SetupFailed);
            }

            return CopyFrameCore(frame, region, areas);
        }
    }

    // The crop uses ContentSize clamped to the texture size; the texture may
    // be larger than the content.
    private Result<CapturedFrame> CopyFrameCore(Direct3D11CaptureFrame frame, NormalizedCaptureRegion region, CaptureAreas areas)
    {
        var contentWidth = frame.ContentSize.Width;
        var contentHeight = frame.ContentSize.Height;
        if (contentWidth <= 0 || contentHeight <= 0)
        {
            return Result.Failure<CapturedFrame>(CaptureErrors.SetupFailed);
        }

        var texture = D3D11Interop.GetUnderlyingTexture(frame.Surface);
        try
        {
            var (textureWidth, textureHeight) = D3D11Interop.GetTextureSize(texture);
            if (textureWidth <= 0 || textureHeight <= 0)
            {
                return Result.Failure<CapturedFrame>(CaptureErrors.SetupFailed);
            }

            contentWidth = Math.Min(contentWidth, textureWidth);
            contentHeight = Math.Min(contentHeight, textureHeight);

            // The staging texture is reused across frames and reallocated only when the texture
            // size changes; the caller holds _gpuLock.
            EnsureStagingTexture(textureWidth, textureHeight);
            D3D11Interop.CopyResource(_nativeDevice.Context, _stagingTexture, texture);

            // rowPitch MAY exceed width*4: always honor it when reading pixels.
            var (mappedData, rowPitch) = D3D11Interop.MapRead(_nativeDevice.Context, _stagingTexture);
            try
            {
                // Cropping against the clamped content size keeps the crop inside the texture. For
                // example, content 1920 wide in a 2048-wide texture never reads columns 1920 to
                // 2047.
                var (cropX, cropY, cropWidth, cropHeight) = region.ToPixels(contentWidth, contentHeight);
                var pixels = new byte[cropWidth * 4 * cropHeight];
                var stride = cropWidth * 4;

                for (var row = 0; row < cropHeight; row++)
                {
                    Marshal.Copy(
                        IntPtr.Add(mappedData, ((cropY + row) * (int)rowPitch) + (cropX * 4)),
                        pixels,
                        row * stride,
                        stride);
                }

                // Mask before the dump and the handler see the pixels, so the
                // dump holds exactly what is recognized.
                var maskedPixels = areas?.ApplyMask(pixels, cropX, cropY, cropWidth, cropHeight, contentWidth, contentHeight) ?? 0;

                _dump?.Save(
                    pixels,
                    cropWidth,
                    cropHeight,
                    $"crop=({cropX},{cropY} {cropWidth}x{cropHeight}) " +
                        $"content={contentWidth}x{contentHeight} texture={textureWidth}x{textureHeight} " +
                        $"rowPitch={rowPitch} region=({region.Left:F4},{region.Top:F4} {region.Width:F4}x{region.Height:F4}) " +
                        $"masked={maskedPixels}px");

                return Result.Success(new CapturedFrame(
                    pixels,
                    cropWidth,
                    cropHeight,
                    contentWidth,
                    contentHeight,
                    cropX,
                    cropY));
            }
            finally
            {
                D3D11Interop.Unmap(_nativeDevice.Context, _stagingTexture);
            }
        }
        finally
        {
            D3D11Interop.SafeRelease(texture);
        }
    }

    private void EnsureStagingTexture(int width, int height)
    {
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
        // Flags are set before taking the locks, so frame handlers already running bail out early.
        _recognitionEnabled = false;
        _stopping = true;

        lock (_stateLock)
        {
            _stillTimer?.Dispose();
            _stillTimer = null;
            if (_framePool != null)
            {
                // Unsubscribed before disposal so no handler runs against a disposed pool.
                _framePool.FrameArrived -= OnFrameArrived;
            }

            _session?.Dispose();
            _framePool?.Dispose();

            _session = null;
            _framePool = null;

            _item = null;
            _direct3DDevice = null;
        }

        // Taking the GPU lock waits for any in-flight copy before the textures are released.
        lock (_gpuLock)
        {
            _hasKept = false;
            D3D11Interop.SafeRelease(_keptTexture);
            _keptTexture = IntPtr.Zero;
            _keptWidth = 0;
            _keptHeight = 0;

            D3D11Interop.SafeRelease(_stagingTexture);
            _stagingTexture = IntPtr.Zero;
            _stagingWidth = 0;
            _stagingHeight = 0;

            // Release the D3D11 device too, so it does not outlive a start/stop cycle.
            _nativeDevice.Release();
            _nativeDevice = default;
        }

        // Unblock an in-flight CaptureSnapshotAsync.
        Interlocked.Exchange(ref _snapshotRequest, null)?.TrySetResult(
            Result.Failure<CapturedFrame>(CaptureErrors.NoFrame));

        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await TeardownAsync().ConfigureAwait(false);
        // The gate is disposed only after teardown has stopped new frames.
        _ocrGate.Dispose();
    }
}
