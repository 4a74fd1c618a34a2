using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Capture;
using GalteNo.TranslationAgent.Imaging;
using GalteNo.TranslationAgent.Ocr;
using GalteNo.TranslationAgent.Translation;
using Color = System.Windows.Media.Color;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// The translated box, kept over the game for the rest of the session.
///
/// It is created the moment translation is armed and starts out empty. One text block gets
/// its own box, stamped where it was read: labels, HUD numbers, menu rows and dialogue lines
/// stay independently translatable and independently visible, and a block that leaves the
/// screen takes its box with it.
///
/// Render() does the translation, everything else is about not lying to the screen. Several
/// translations can be in flight at once, so the one translation that matters is the one from
/// the newest capture: every render takes a sequence number first, and a draw only proceeds
/// while its sequence is the highest one handed to the page so far. All requests share one
/// lifetime cancellation token that is cancelled when the presenter is disposed.
/// </summary>
internal sealed class LiveOverlayPresenter : IDisposable
{
    private readonly Application _application;
    private readonly OverlayWindow _overlay;

    /// <summary>
    /// The chosen game window (0 = none, the primary screen is used). Its placement is
    /// re-read on every render because the window can be dragged across monitors mid-session.
    /// </summary>
    private readonly nint _gameWindow;
    private ScreenRectDiu _covered;
    private readonly ITranslationProvider _translator;
    private readonly bool _autoTextStyle;
    private readonly double _autoFontSizeScale;
    /// <summary>
    /// Text color, background color and size of the boxes. Blocks that carry no sampled
    /// color or size of their own fall back to these.
    /// </summary>
    private uint _textArgb;
    private uint _backgroundArgb;
    private double _fontSizePx;
    /// <summary>
    /// How translated text sits inside its box as a block is moved, shrunk or redrawn. The
    /// cycle button changes only this; geometry is untouched so the game text never moves.
    /// </summary>
    private TranslationTextAlignment _textAlignment;
    /// <summary>Multiplier over the auto-detected size — the +A/-A control.</summary>
    private double _fontScale = 1;
    /// <summary>
    /// The last shown blocks and their alignment, kept so a font or alignment change can
    /// re-apply them: a style change doesn't wait for the screen to change again.
    /// </summary>
    private IReadOnlyList<OverlayBlock> _lastBlocks = [];
    private TranslationTextAlignment _lastAlignment;

    private readonly TranslationHealthMonitor _health = new();
    /// <summary>
    /// The most recent rendering decision handed to the overlay, in capture order. See
    /// <see cref="Render"/> for why the decision has to be ordered separately from the
    /// draw, and why the page can't keep up by itself.
    /// </summary>
    private long _renderSequence;
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>Last line put on the overlay — health notices, not game text.</summary>
    private string? _shownStatus;

    /// <summary>
    /// Why the last capture didn't refresh the overlay, set by <see cref="SetNotice"/>;
    /// volatile because it is written from the capture side while the overlay reads it
    /// elsewhere. The health monitor owns the status line while a provider is unhealthy —
    /// provider trouble is the thing worth reading; after recovery the notice surfaces again
    /// if the reason persists.
    /// </summary>
    private volatile string? _notice;

    /// <summary>
    /// The monitor notice, worded for someone playing the game — not for whoever
    /// started the agent. Null clears it.
    /// </summary>
    public void SetNotice(string? notice)
    {
        // Whitespace-only input clears the notice, and anything else is trimmed.
        _notice = string.IsNullOrWhiteSpace(notice) ? null : notice.Trim();
        RefreshStatus();
    }

    private readonly string _fromLanguage;
    private readonly string _toLanguage;
    private long _drawnSequence;
    /// <summary>Keeps a claim and its dispatcher post together, so posts queue in claim order.</summary>
    private readonly object _drawGate = new();
    private long _draws;
    private long _staleDraws;
    private bool _disposed;

    private LiveOverlayPresenter(Application application, OverlayWindow overlay, ScreenRectDiu covered, nint gameWindow,
        ITranslationProvider? translator, string fromLanguage, string toLanguage, bool autoTextStyle, double autoFontSizeScale,
        TranslationTextAlignment textAlignment)
    {
        _application = application;
        _overlay = overlay;
        _covered = covered;
        _gameWindow = gameWindow;
        _translator = translator;
        _fromLanguage = fromLanguage;
        _toLanguage = toLanguage;
        _autoTextStyle = autoTextStyle;
        _autoFontSizeScale = autoFontSizeScale;
        _textAlignment = textAlignment;
    }

    /// <summary>
    /// Creates the box and shows it empty. With positions per block it covers the monitor the
    /// game window is on (or the primary screen) and positions are supplied per shown text;
    /// otherwise it covers the capture region mapped onto the game window.
    /// </summary>
    /// <param name="translator">Null = static source-text preview.</param>
    internal static LiveOverlayPresenter Create(
        Application application,
        NormalizedCaptureRegion region,
        TranslationSettings settings,
        bool positionPerBlock,
        ITranslationProvider? translator = null,
        string fromLanguage = "eng",
        string toLanguage = "fas",
        TranslationOverlayFont? font = null,
        nint gameWindow = 0)
    {
        var overlay = new OverlayWindow(blocksMode: true);
        if (font is not null) overlay.ApplyFont(OverlayFontLoader.TryLoad(font.FilePath, font.FamilyName), font.Bold);
        // With no game window, no placement is read and the primary screen is used.
        var initialLayout = gameWindow == 0 ? null : GameWindowGeometry.TryGetPlacement(gameWindow);
        // In per-block mode the overlay covers the whole monitor, and the per-block positions are
        // offset by that monitor's origin.
        var area = positionPerBlock
            ? ToRect((initialLayout?.Monitor) ?? PrimaryScreen())
            : ScreenAreaFor(region, (initialLayout?.Window) ?? PrimaryScreen());
        overlay.SetArea(area.X, area.Y, area.Width, area.Height);
        overlay.SetAppearance(FromArgb(settings.TextColorArgb), FromArgb(settings.BackgroundColorArgb), settings.FontSizePx);
        overlay.SetText(null);
        overlay.Show();

        var presenter = new LiveOverlayPresenter(application, overlay, new ScreenRectDiu(area.X, area.Y, area.Width, area.Height),
            gameWindow, translator, LanguageCodes.ToApiCode(fromLanguage), LanguageCodes.ToApiCode(toLanguage), settings.AutoTextStyle, AutoFontSizeScaleFor(settings.OcrEngine), settings.TextAlignment)
        {
            _textArgb = settings.TextColorArgb,
            _backgroundArgb = settings.BackgroundColorArgb,
            _fontSizePx = settings.FontSizePx,
            _fontScale = Math.Clamp(settings.FontScale, 0.5, 2.5)
        };
        return presenter;
    }

    /// <summary>
    /// The boxes right now, for a look to be snapshotted onto the session that's being
    /// translated — or onto the next one, when none is.
    /// </summary>
    internal AppearanceSnapshot Look => new(_fontSizePx, _backgroundArgb, _fontScale);

    /// <summary>
    /// Bigger or smaller: a scale over each block's own size while auto text style is on, one
    /// number for everything when it is off. Returns how it reads in the overlay.
    /// </summary>
    internal string AdjustFont(int direction)
    {
        string reads;
        if (_autoTextStyle)
        {
            // Each step multiplies or divides by 1.1, e.g. 1.0 → 1.1 → 1.21. The clamp keeps the
            // scale between 0.5 and 2.5, the same bounds Create applies.
            _fontScale = Math.Clamp(_fontScale * (direction > 0 ? 1.1 : 1 / 1.1), 0.5, 2.5);
            reads = $"{Math.Round(_fontScale * 100):0}٪ اندازه‌ی متن اصلی";
        }
        else
        {
            // Each step moves the fixed size by 2 px, kept between 10 and 120 px.
            _fontSizePx = Math.Clamp(_fontSizePx + direction * 2, 10d, 120d);
            reads = $"{_fontSizePx:0} پیکسل";
        }
        Reapply();
        return reads;
    }

    /// <summary>
    /// Center → right → left → center. Text re-wraps in place; boxes and font are untouched.
    /// </summary>
    internal string CycleAlignment()
    {
        _textAlignment = _textAlignment switch
        {
            TranslationTextAlignment.Center => TranslationTextAlignment.Right,
            TranslationTextAlignment.Right => TranslationTextAlignment.Left,
            _ => TranslationTextAlignment.Center
        };
        // Reapply reads _lastAlignment, so it is updated here for the new alignment to show before
        // the next render.
        _lastAlignment = _textAlignment;
        Reapply();
        return _textAlignment switch
        {
            TranslationTextAlignment.Right => "راست‌چین",
            TranslationTextAlignment.Left => "چپ‌چین",
            _ => "وسط‌چین"
        };
    }

    /// <summary>
    /// The boxes only — game text behind them is left alone. Returns the new visibility as a
    /// percentage for the hint line.
    /// </summary>
    internal int AdjustBackground(int direction)
    {
        // The alpha channel is the top byte of the ARGB value.
        var alpha = (int)(_backgroundArgb >> 24 & 0xFF);
        // A step of 26 is about a tenth of 255. For example, 230 + 26 clamps to 255.
        alpha = Math.Clamp(alpha + direction * 26, 0, 255);
        // Only the alpha byte is replaced. The background's color bytes are kept as they are.
        _backgroundArgb = (uint)alpha << 24 | _backgroundArgb & 0x00FF_FFFFu;
        Reapply();
        // The alpha reads as a percentage, e.g. 128 → 50 and 255 → 100.
        return (int)Math.Round(alpha / 255d * 100);
    }

    /// <summary>Hide (tab switch) — the session keeps running, the last boxes return on show.</summary>
    internal void SetVisible(bool visible) =>
        Marshal(() =>
        {
            if (visible) _overlay.Show(); else _overlay.Hide();
        });

    /// <summary>
    /// Pushes the current boxes, alignment and look out again — for changes that don't wait
    /// for the screen to change.
    /// </summary>
    private void Reapply()
    {
        // The blocks and alignment are copied before marshalling. The dispatcher then draws the
        // pair as it stood when Reapply was called, even if a render replaces them in between.
        var blocks = _lastBlocks;
        var alignment = _lastAlignment;
        Marshal(() =>
        {
            _overlay.SetAppearance(FromArgb(_textArgb), FromArgb(_backgroundArgb), _fontSizePx);
            // Before any render has drawn, _lastBlocks is the empty list, so only the appearance
            // changes.
            if (blocks is not null) _overlay.SetBlocks(Scaled(blocks), alignment);
        });
    }
    private IReadOnlyList<OverlayBlock> Scaled(IReadOnlyList<OverlayBlock> blocks)
    {
        // At scale 1 the same list is passed through uncopied. Blocks with no sampled size stay
        // null either way and use the overlay's fixed size.
        if (_fontScale == 1) return blocks;
        // Only blocks with their own size are scaled, e.g. 30 px at scale 1.21 becomes 36.3 px.
        return blocks.Select(b => b.FontSizePx is { } size ? b with { FontSizePx = size * _fontScale } : b).ToList();
    }

    /// <summary>Where the boxes are shown — for watching where the character reads the overlay.</summary>
    internal Rect Area => new(_overlay.Left, _overlay.Top, _overlay.Width, _overlay.Height);

    /// <summary>True only once the boxes actually refused focus — for watching it happen.</summary>
    internal bool ClickThroughApplied => _overlay.IsClickThrough && _overlay.StylesApplied;

    /// <summary>How many renders made it to the boxes — for watching the pipeline settle.</summary>
    internal long Draws => Interlocked.Read(ref _draws);
    /// <summary>How many renders were overtaken by a newer one and dropped unseen.</summary>
    internal long StaleDraws => Interlocked.Read(ref _staleDraws);

    /// <summary>Where a normalized capture region lands on the screen the game is on, in screen pixels.</summary>
    private static Rect ScreenAreaFor(NormalizedCaptureRegion region, ScreenRectDiu window)
    {
        var area = window.Map(region.Left, region.Top, region.Width, region.Height);
        // The area is at least 1 px on each side, even for a zero-size region.
        return new Rect(area.Left, area.Top, Math.Max(1, area.Width), Math.Max(1, area.Height));
    }

    private static ScreenRectDiu PrimaryScreen() =>
        new(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);

    private static Rect ToRect(ScreenRectDiu source) =>
        new(source.Left, source.Top, source.Width, source.Height);

    /// <summary>
    /// One recognized frame is turned into something to show: an update is translated and
    /// drawn, a hold keeps what's showing, and a clear empties the box.
    /// </summary>
    internal void Show(RecognitionResult result, FilteredRecognition filtered)
    {
        // A clear takes a sequence number like any render, so a translation still in flight
        // for older text is dropped instead of painting over the cleared box afterwards.
        ArgumentNullException.ThrowIfNull(filtered);
        // After disposal, frames are ignored.
        if (_disposed) return;

        switch (filtered.Verdict)
        {
            // A hold takes no sequence number, so a translation already in flight for the text
            // being held can still draw.
            case RecognitionVerdict.Hold:
                return;
            case RecognitionVerdict.Cleared:
                // Claiming raises the drawn sequence to this clear's number. Any older translation
                // still in flight then fails its own claim in Draw and leaves the cleared box
                // alone. The clear happens whatever the claim returns.
                lock (_drawGate)
                {
                    TryClaim(Interlocked.Increment(ref _renderSequence));
                    Marshal(() => _overlay.SetText(null));
                }
                return;
            case RecognitionVerdict.Updated:
                Render(result, filtered);
                return;
        }
    }

    /// <summary>
    /// Translates what the filter accepted and — for blocks mode — stamps each translation
    /// where that block was read.
    /// </summary>
    private void Render(RecognitionResult result, FilteredRecognition filtered)
    {
        // The number is taken before any await, so it follows capture order rather than the order
        // translations complete.
        var sequence = Interlocked.Increment(ref _renderSequence);
        if (_translator is null)
        {
            // Source preview: blocks are already presentation-ready, one per block.
            Draw(result, filtered, [.. filtered.Blocks.Select(block => block.Text)], filtered.Text, sequence);
            return;
        }

        // Renders may overlap: translation is async and the on-screen text can change while
        // it runs, so the newest overlay work belongs to the newest capture. Rules:
        //
        //   1. Every render takes a sequence number up front. Translations complete in arbitrary
        //      order, so the sequence number is what lets a render that catches up late be
        //      recognized as overtaken and dropped, instead of flipping the boxes back to text
        //      that's already gone.
        //   2. Only a render newer than what's already on screen may draw at all (TryClaim).
        TranslateThenDrawAsync(result, filtered, sequence);
    }

    /// <summary>
    /// The other half of <see cref="Render"/> — the sequence number was handed out there,
    /// and this only waits on the network.
    /// </summary>
    private async Task TranslateThenDrawAsync(RecognitionResult result, FilteredRecognition filtered, long sequence)
    {
        try
        {
            List<string> perBlock;
            string single;
            if (filtered.Blocks.Count > 0)
            {
                // Many blocks at once: one exchange beats one per block, and each block
                // keeps its own place. A provider reading faster than it can translate
                // drops the older reading (TryClaim arbitrates) instead of queueing.
                string[] translated;
                // A batch exchange is used only for two or more blocks. A single block goes
                // through the per-block path.
                if (filtered.Blocks.Count > 1 && _translator is ITranslationBatchProvider batch)
                {
                    translated = await TranslateBatchOrSourceAsync(batch,
                        filtered.Blocks.Select(b => b.Text).ToList()).ConfigureAwait(false);
                }
                else
                {
                    // Task.WhenAll returns results in the order of the input, so each translation
                    // stays at its block's index.
                    translated = await Task.WhenAll(filtered.Blocks.Select(
                        block => TranslateOrSourceAsync(block.Text))).ConfigureAwait(false);
                }
                perBlock = [.. translated];
                single = string.Empty;
            }
            else
            {
                perBlock = [];
                single = await TranslateOrSourceAsync(filtered.Text).ConfigureAwait(false);
            }

            Draw(result, filtered, perBlock, single, sequence);
            // The status is refreshed after drawing, so failures recorded during this translation
            // reach the status line.
            RefreshStatus();
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException)
        {
            // The lifetime token was cancelled or disposed under a late task — either way the
            // session is ending; there is nothing left to draw.
        }
    }

    /// <summary>
    /// One batched exchange for all of a screen's blocks. A block whose translation failed
    /// keeps its source text.
    /// </summary>
    private async Task<string[]> TranslateBatchOrSourceAsync(
        ITranslationBatchProvider batch, IReadOnlyList<string> sources)
    {
        var masked = new string[sources.Count];
        var prompts = new IReadOnlyList<string>[sources.Count];
        // Each source is masked before sending. Its prompts are kept at the same index, so Restore
        // can put them back into that block's translation.
        for (var i = 0; i < sources.Count; i++) masked[i] = KeyPromptProtector.Protect(sources[i], out prompts[i]);

        var started = Stopwatch.StartNew();
        // The batch results are read by index, one per source.
        var results = await batch.TranslateBatchAsync(masked, _fromLanguage, _toLanguage, _lifetime.Token)
            .ConfigureAwait(false);
        started.Stop();

        var output = new string[sources.Count];
        for (var i = 0; i < sources.Count; i++)
        {
            if (results[i].IsSuccess)
            {
                // Each successful block in a batch records the elapsed time of the whole exchange.
                _health.RecordSuccess(started.Elapsed);
                output[i] = KeyPromptProtector.Restore(results[i].Value, prompts[i]);
            }
            else
            {
                _health.RecordFailure(results[i].Error);
                // A failed block keeps its unmasked source text, not the masked form.
                output[i] = sources[i];
            }
        }
        return output;
    }

    private async Task<string> TranslateOrSourceAsync(string sourceText)
    {
        var masked = KeyPromptProtector.Protect(sourceText, out var prompts);
        var started = Stopwatch.StartNew();
        // The lifetime token ends this call when the presenter is disposed.
        var translated = await _translator!.TranslateAsync(masked, _fromLanguage, _toLanguage, _lifetime.Token)
            .ConfigureAwait(false);
        started.Stop();

        if (translated.IsSuccess)
        {
            _health.RecordSuccess(started.Elapsed);
            return KeyPromptProtector.Restore(translated.Value, prompts);
        }

        // A failed translation leaves the character with something to read rather than a hole.
        // The failure goes to the health monitor, which owns the status line.
        _health.RecordFailure(translated.Error);
        return sourceText;
    }

    private void RefreshStatus()
    {
        // A non-empty health status takes the line. The notice shows only when health has nothing
        // to say.
        var status = string.IsNullOrWhiteSpace(_health.Status) ? _notice : _health.Status;
        // An unchanged status sends no dispatcher work.
        if (string.Equals(status, _shownStatus, StringComparison.Ordinal)) return;
        _shownStatus = status;
        Marshal(() => _overlay.SetStatus(status));
    }
    /// <summary>
    /// Claims the right to draw for a render newer than the newest one claimed so far;
    /// false = a newer or equal render has already claimed the page, so this one is dropped
    /// without touching it.
    /// </summary>
    private bool TryClaim(long sequence)
    {
        while (true)
        {
            var drawn = Interlocked.Read(ref _drawnSequence);
            if (sequence <= drawn)
            {
                // A sequence equal to the drawn one counts as stale too, so each sequence can
                // claim the page at most once.
                Interlocked.Increment(ref _staleDraws);
                return false;
            }

            // The exchange only succeeds if no other thread moved the drawn sequence since it was
            // read. Otherwise the loop re-reads and compares again. The drawn sequence therefore
            // only ever grows, even with renders finishing on several threads at once.
            if (Interlocked.CompareExchange(ref _drawnSequence, sequence, drawn) == drawn) return true;
        }
    }

    /// <summary>Re-checks the arbitration and hands the page its update.</summary>
    private void Draw(RecognitionResult result, FilteredRecognition filtered,
        IReadOnlyList<string> perBlock, string single, long sequence)
    {
        // Disposal is checked first, so a late draw after shutdown neither claims nor counts as
        // stale.
        lock (_drawGate)
        {
            if (_disposed || !TryClaim(sequence)) return;
            Interlocked.Increment(ref _draws);

            if (filtered.Blocks.Count > 0)
            {
                ShowBlocks(result, filtered.Blocks, perBlock);
                return;
            }

            Marshal(() => _overlay.SetText(single));
        }
    }

    /// <summary>
    /// Translated text goes where the block was read — in place of it, the same idea as
    /// subtitles. The game's own text is not erased (erasing it means guessing its color); the
    /// box drawn over it carries the translation.
    /// </summary>
    private void ShowBlocks(RecognitionResult result, IReadOnlyList<RecognizedTextBlock> blocks, IReadOnlyList<string> texts)
    {
        var areas = new List<OverlayBlock>(blocks.Count);
        // The placement is read once per render, not per block: blocks of one screen must not
        // land on two different monitors.
        var layout = _gameWindow == 0 ? null : GameWindowGeometry.TryGetPlacement(_gameWindow);
        // With no game window, or no placement read, the primary screen stands in for both the
        // window and the monitor.
        var window = layout?.Window ?? PrimaryScreen();
        var monitor = layout?.Monitor ?? PrimaryScreen();
        // When the game moved to another monitor since the last render, the boxes' area
        // follows it before the blocks are placed.
        if (monitor != _covered)
        {
            _covered = monitor;
            // The new area is sent to the dispatcher before SetBlocks. Both go through the same
            // dispatcher queue, so the area is set before the blocks that depend on it.
            Marshal(() => _overlay.SetArea(monitor.Left, monitor.Top, monitor.Width, monitor.Height));
        }

        // The origin comes from _covered after any monitor change, so block positions match the
        // area just set.
        var origin = new Point(_covered.Left, _covered.Top);
        for (var index = 0; index < blocks.Count; index++)
        {
            if (ToOverlayArea(blocks[index], result, window, origin) is not { } area) continue;
            // With auto text style, each block's color and size are sampled from its own
            // pixels instead of one guess for the whole session.
            var (color, fontSize) = _autoTextStyle ? DetectStyle(blocks[index], result, area, _autoFontSizeScale) : (null, null);
            // A block with no matching translation shows its source text. The line count is at
            // least 1.
            areas.Add(new OverlayBlock(index < texts.Count ? texts[index] : blocks[index].Text, area, color, fontSize, Math.Max(1, blocks[index].LineCount)));
        }

        // Moving a block moves its box — the stale ones leave the screen here.
        var shown = _textAlignment;
        _lastBlocks = areas;
        _lastAlignment = shown;
        var scaled = Scaled(areas);
        Marshal(() => _overlay.SetBlocks(scaled, shown));
    }

    /// <summary>
    /// A block's own pixels decide its text color and the size of the text inside its box.
    /// No sampled color → null color (the overlay's default). No usable height → null size
    /// (the fixed fallback). The two fail independently.
    /// </summary>
    private static (Color? Color, double? FontSizePx) DetectStyle(RecognizedTextBlock block, RecognitionResult result, Rect overlayArea, double scale)
    {
        var argb = TextColorSampler.Sample(result.Pixels, result.PixelsWidth, result.PixelsHeight,
            block.Left, block.Top, block.Right, block.Bottom);
        var color = argb is { } value ? FromArgb(value) : null as Color?;

        // The box is drawn over exactly where the game's text sat, so each screen line gets
        // the height it occupied, scaled for the OCR engine and clamped to sane bounds.
        var lineHeight = overlayArea.Height / Math.Max(1, block.LineCount);
        // Continuing the example, 30 px × 0.75 gives 22.5 px and 30 px × 1.333 gives 40 px.
        // Results are held between 14 and 96 px.
        double? fontSize = lineHeight > 0 ? Math.Clamp(lineHeight * scale, MinAutoFontSizePx, MaxAutoFontSizePx) : null;
        return (color, fontSize);
    }

    // Bounds for text sizes taken from a block's own height.
    private const double MinAutoFontSizePx = 14;
    private const double MaxAutoFontSizePx = 96;

    /// <summary>
    /// Conversion from a detected line height to a font size; OCR engines measure text
    /// bounds differently, so the factor depends on the engine.
    /// </summary>
    private static double AutoFontSizeScaleFor(TranslationOcrEngine engine) => engine switch
    {
        TranslationOcrEngine.WindowsRuntime => 0.75,
        _ => 1.333
    };

    /// <summary>The block's area in the overlay's own coordinates, mapped through the game window.</summary>
    private static Rect? ToOverlayArea(RecognizedTextBlock block, RecognitionResult result, ScreenRectDiu window, Point origin)
    {
        // These checks prevent division by zero. Null makes the caller skip the block.
        if (result.ContentWidth <= 0 || result.ContentHeight <= 0 || block.Width <= 0 || block.Height <= 0) return null;

        // OCR runs on the cropped image, and the source box maps back through the crop.
        var left = (result.CropX + block.Left) / (double)result.ContentWidth;
        var top = (result.CropY + block.Top) / (double)result.ContentHeight;
        var width = block.Width / (double)result.ContentWidth;
        var height = block.Height / (double)result.ContentHeight;

        var covered = window.Map(left, top, width, height);
        // Screen coordinates are shifted by the overlay's origin because the boxes are placed
        // relative to the overlay window. Width and height never drop below 1 px.
        return new Rect(covered.Left - origin.X, covered.Top - origin.Y, Math.Max(1, covered.Width), Math.Max(1, covered.Height));
    }

    /// <summary>Overlay work belongs to the UI thread; a resolution after shutdown requests nothing.</summary>
    private void Marshal(Action update)
    {
        try
        {
            // InvokeAsync queues the update without blocking the calling thread, which may be a
            // capture or translation thread.
            _ = _application.Dispatcher.InvokeAsync(update);
        }
        catch (Exception error) when (error is TaskCanceledException or InvalidOperationException)
        {
            // Application shutdown cancels dispatcher work. Nothing remains to draw.
        }
    }

    /// <summary>
    /// The bytes are unpacked in ARGB order, e.g. 0x80FF0000 gives alpha 128, red 255, green 0,
    /// blue 0.
    /// </summary>
    private static Color FromArgb(uint argb) => Color.FromArgb(
        (byte)(argb >> 24 & 0xFF),
        (byte)(argb >> 16 & 0xFF),
        (byte)(argb >> 8 & 0xFF),
        (byte)(argb & 0xFF));

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        // Cancel in-flight translations; they end in OperationCanceledException or
        // ObjectDisposedException inside TranslateThenDrawAsync and draw nothing.
        _lifetime.Cancel();
        _lifetime.Dispose();
        try
        {
            // Invoke is synchronous, so the overlay is closed before Dispose returns.
            _application.Dispatcher.Invoke(_overlay.Close);
        }
        catch (Exception error) when (error is TaskCanceledException or InvalidOperationException)
        {
            // The dispatcher was shut down behind us; the session is ending anyway.
        }
    }
}

/// <summary>One line drawn where the block was read, at the size and color that line sampled itself — or
/// the overlay's defaults when the game's own look could not be read.</summary>
public readonly record struct OverlayBlock(string Text, Rect Area, Color? Color, double? FontSizePx, int LineCount = 1);
