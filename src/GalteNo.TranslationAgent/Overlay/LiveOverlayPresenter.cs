using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Capture;
using GalteNo.TranslationAgent.Imaging;
using GalteNo.TranslationAgent.Ocr;
using GalteNo.TranslationAgent.Translation;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// Owns the click-through overlay and applies translated capture results to it.
///
/// Two rendering paths:
/// — a single text in the historical bottom-left box (no geometry);
/// — every recognized block translated individually and given its own
/// position computed from the capture geometry, mapped onto the overlay's
/// monitor-bounded window.
/// </summary>
internal sealed class LiveOverlayPresenter : IDisposable
{
    /// <summary>
    /// Clamps for the detected per-block font size.
    /// </summary>
    private const double MinAutoFontSizePx = 14;

    private const double MaxAutoFontSizePx = 96;

    private readonly System.Windows.Application _application;

    private readonly OverlayWindow _overlay;

    private readonly nint _gameWindow;

    /// <summary>Virtual-desktop rect the overlay currently covers.</summary>
    private ScreenRectDiu _covered;

    private readonly ITranslationProvider? _translator;

    private readonly string _fromLanguage;

    private readonly string _toLanguage;

    /// <summary>
    /// The auto text-style preset: the live font size is DETECTED per block
    /// from the captured text; the scale/alignment options still apply.
    /// </summary>
    private readonly bool _autoTextStyle;

    /// <summary>
    /// Multiplier mapping a captured text block's per-line overlay height to
    /// the font size this overlay draws, chosen per OCR engine.
    /// </summary>
    private readonly double _autoFontSizeScale;

    private TranslationTextAlignment _textAlignment;

    /// <summary>
    /// Notice shown in the overlay status line while the translator has no
    /// health summary to show.
    /// </summary>
    private volatile string? _notice;

    /// <summary>Status text actually drawn, so only changes are marshalled.</summary>
    private string? _shownStatus;

    private readonly TranslationHealthMonitor _health = new();

    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>Stale-handler guard: greatest render sequence drawn so far.</summary>
    private long _renderSequence;

    private long _drawnSequence;

    /// <summary>Keeps a claim and its dispatcher post together, so posts queue in claim order.</summary>
    private readonly object _drawGate = new();

    private long _draws;

    private long _staleDraws;

    private bool _disposed;

    private uint _textArgb;

    private uint _backgroundArgb;

    private double _fontSizePx;

    /// <summary>
    /// User scale applied to the detected (auto) font size
    /// (<see cref="TranslationSettings.FontScale"/>).
    /// </summary>
    private double _fontScale = 1.0;

    /// <summary>
    /// Whether the per-block text color is DETECTED from the captured pixels
    /// (default on); off falls back to the user's fixed <see cref="_textArgb"/>.
    /// </summary>
    private bool _autoTextColor = true;

    /// <summary>
    /// Draw each block's own detected background instead of the user's fixed
    /// <see cref="_backgroundArgb"/>, keeping the user's alpha
    /// (<see cref="TranslationSettings.AutoBackgroundColor"/>); a block with no
    /// detected background falls back to the fixed one.
    /// </summary>
    private bool _autoBackground;

    /// <summary>Last drawn block texts/geometry for appearance re-application.</summary>
    private IReadOnlyList<OverlayBlock>? _lastBlocks;

    private TranslationTextAlignment _lastAlignment;

    private LiveOverlayPresenter(
        System.Windows.Application application,
        OverlayWindow overlay,
        ScreenRectDiu covered,
        nint gameWindow,
        ITranslationProvider? translator,
        string fromLanguage,
        string toLanguage,
        bool autoTextStyle,
        double autoFontSizeScale,
        TranslationTextAlignment textAlignment)
    {
        this._application = application;
        this._overlay = overlay;
        this._covered = covered;
        this._gameWindow = gameWindow;
        this._translator = translator;
        this._fromLanguage = fromLanguage;
        this._toLanguage = toLanguage;
        this._autoTextStyle = autoTextStyle;
        this._autoFontSizeScale = autoFontSizeScale;
        this._textAlignment = textAlignment;
    }

    /// <summary>
    /// Set the notice shown in the status line; a blank notice clears it.
    /// </summary>
    public void SetNotice(string? notice)
    {
        // The notice is stored trimmed. Null, empty or whitespace clears it.
        this._notice = string.IsNullOrWhiteSpace(notice) ? null : notice.Trim();
        this.RefreshStatus();
    }

    /// <summary>
    /// Overlay geometry from the capture configuration (NormalizedCaptureRegion
    /// fractions mapped onto the game window):
    /// <paramref name="positionPerBlock"/> — one monitor-wide overlay
    /// positioned per translated text block from the capture geometry;
    /// otherwise — a single rectangle from the capture region.
    /// <paramref name="font"/>, when given, is loaded and applied to the overlay.
    /// Must run on the WPF thread.
    /// </summary>
    internal static LiveOverlayPresenter Create(
        System.Windows.Application application,
        NormalizedCaptureRegion region,
        TranslationSettings settings,
        bool positionPerBlock,
        ITranslationProvider? translator = null,
        string fromLanguage = "eng",
        string toLanguage = "fas",
        TranslationOverlayFont? font = null,
        nint gameWindow = 0)
    {
        OverlayWindow overlay = new(clickThrough: true);
        if (font is not null)
        {
            overlay.ApplyFont(OverlayFontLoader.TryLoad(font.FilePath, font.FamilyName),
                font.Bold);
        }

        // A game window handle of 0 means there is no game window, and the primary screen is used
        // for both window and monitor.
        WindowScreenPlacement? placement = gameWindow == 0
            ? null
            : GameWindowGeometry.TryGetPlacement(gameWindow);
        // Per-block mode covers the whole monitor so blocks can be placed anywhere on it.
        // Otherwise the overlay is just the capture region.
        System.Windows.Rect area = positionPerBlock
            ? ToRect(placement?.Monitor ?? PrimaryScreen())
            : ScreenAreaFor(region, placement?.Window ?? PrimaryScreen());
        overlay.SetArea(area.X, area.Y, area.Width, area.Height);
        overlay.SetAppearance(
            FromArgb(settings.TextColorArgb),
            FromArgb(settings.BackgroundColorArgb),
            settings.FontSizePx);
        // The overlay starts empty until the first Updated result.
        overlay.SetText(null);
        overlay.Show();

        return new LiveOverlayPresenter(
            application,
            overlay,
            new ScreenRectDiu(area.X, area.Y, area.Width, area.Height),
            gameWindow,
            translator,
            LanguageCodes.ToApiCode(fromLanguage),
            LanguageCodes.ToApiCode(toLanguage),
            settings.AutoTextStyle,
            AutoFontSizeScaleFor(settings.OcrEngine),
            settings.TextAlignment)
        {
            _textArgb = settings.TextColorArgb,
            _backgroundArgb = settings.BackgroundColorArgb,
            _fontSizePx = settings.FontSizePx,
            _fontScale = Math.Clamp(settings.FontScale, 0.5, 2.5),
            _autoTextColor = settings.AutoTextColor,
            _autoBackground = settings.AutoBackgroundColor
        };
    }

    /// <summary>The overlay's current look.</summary>
    internal AppearanceSnapshot Look => new(
        this._fontSizePx,
        this._backgroundArgb,
        this._fontScale,
        this._autoTextColor,
        this._autoBackground);

    /// <summary>Flip auto-detected text color on/off; returns the new state.</summary>
    internal bool ToggleAutoColor()
    {
        this._autoTextColor = !this._autoTextColor;
        this.Reapply();
        return this._autoTextColor;
    }

    /// <summary>
    /// One size step: the detected (auto) size scale, or the fixed size on
    /// non-auto presets. Returns a notice describing the new size.
    /// </summary>
    internal string AdjustFont(int direction)
    {
        string notice;
        if (this._autoTextStyle)
        {
            // Steps are multiplicative: 1.0 → 1.1 → 1.21, and down by dividing by 1.1. Any
            // direction that is not positive steps down. The 0.5–2.5 range matches the clamp
            // applied in Create.
            this._fontScale = Math.Clamp(this._fontScale * (direction > 0 ? 1.1 : 1.0 / 1.1), 0.5, 2.5);
            notice = $"{Math.Round(this._fontScale * 100):0}٪ اندازه‌ی متن اصلی";
        }
        else
        {
            // The fixed size moves 2px per unit of direction, within 10–120. A direction of 0
            // leaves it unchanged.
            this._fontSizePx = Math.Clamp(this._fontSizePx + direction * 2, 10, 120);
            notice = $"{this._fontSizePx:0} پیکسل";
        }

        this.Reapply();
        return notice;
    }

    /// <summary>Cycle center → right → left → center.</summary>
    internal string CycleAlignment()
    {
        // Center goes to Right and Left goes to Center. Right, or any other value, goes to Left.
        this._textAlignment = this._textAlignment switch
        {
            TranslationTextAlignment.Center => TranslationTextAlignment.Right,
            TranslationTextAlignment.Left => TranslationTextAlignment.Center,
            _ => TranslationTextAlignment.Left,
        };
        // Reapply draws with _lastAlignment, so it is updated here or the new alignment would not
        // appear until the next frame.
        this._lastAlignment = this._textAlignment;
        this.Reapply();
        return this._textAlignment switch
        {
            TranslationTextAlignment.Right => "راست‌چین",
            TranslationTextAlignment.Left => "چپ‌چین",
            _ => "وسط‌چین",
        };
    }

    /// <summary>
    /// Backdrop opacity in 26-of-255 steps; returns the new percentage.
    /// </summary>
    internal int AdjustBackground(int direction)
    {
        // Alpha is the top byte of 0xAARRGGBB. A step of 26 is about 10% of 255.
        int alpha = (int)(this._backgroundArgb >> 24) & 0xFF;
        alpha = Math.Clamp(alpha + direction * 26, 0, 255);
        // Only the alpha byte is replaced, and the RGB backdrop color is kept.
        this._backgroundArgb = ((uint)alpha << 24) | (this._backgroundArgb & 0x00FFFFFF);
        this.Reapply();
        // Example: alpha 204 plus one step gives 230, and 230 / 255 is about 90%.
        return (int)Math.Round(alpha / 255.0 * 100);
    }

    /// <summary>
    /// Hide/show the overlay window WITHOUT disposing it.
    /// </summary>
    internal void SetVisible(bool visible)
    {
        this.Marshal(() =>
        {
            if (visible)
            {
                this._overlay.Show();
            }
            else
            {
                this._overlay.Hide();
            }
        });
    }

    /// <summary>
    /// Re-color the overlay canvases after an appearance change.
    /// </summary>
    private void Reapply()
    {
        // Read the blocks and alignment on the calling thread before queuing, so the dispatcher
        // draws one matching pair even if a new frame replaces them meanwhile.
        IReadOnlyList<OverlayBlock>? blocks = this._lastBlocks;
        TranslationTextAlignment alignment = this._lastAlignment;
        this.Marshal(() =>
        {
            this._overlay.SetAppearance(
                FromArgb(this._textArgb),
                FromArgb(this._backgroundArgb),
                this._fontSizePx);
            if (blocks is not null)
            {
                this._overlay.SetBlocks(this.Scaled(blocks), alignment);
            }
        });
    }

    /// <summary>
    /// Blocks adjusted for the current look: the user's scale applies to the
    /// auto-detected per-block sizes, and the backdrop alpha is re-applied
    /// over each block's own detected color (keeping RGB).
    /// </summary>
    private IReadOnlyList<OverlayBlock> Scaled(IReadOnlyList<OverlayBlock> blocks)
    {
        // An alpha of 0 also disables the per-block detected backdrop. Otherwise a fully
        // transparent setting would still paint each block's own opaque color.
        byte alpha = (byte)((this._backgroundArgb >> 24) & 0xFFu);
        return blocks.Select(b => b with
            {
                FontSizePx = b.FontSizePx is double d ? d * this._fontScale : null,
                Color = this._autoTextColor ? b.Color : null,
                Background = this._autoBackground && alpha > 0 && b.Background is { } bg
                    ? Color.FromArgb(alpha, bg.R, bg.G, bg.B)
                    : null
            })
            .ToList();
    }

    /// <summary>Screen rectangle the overlay currently occupies (diagnostics).</summary>
    internal System.Windows.Rect Area => new(
        this._overlay.Left,
        this._overlay.Top,
        this._overlay.Width,
        this._overlay.Height);

    /// <summary>Whether click-through extended styles were verified applied.</summary>
    internal bool ClickThroughApplied => this._overlay.IsClickThrough && this._overlay.StylesApplied;

    /// <summary>Render generations drawn (diagnostics).</summary>
    internal long Draws => Interlocked.Read(ref this._draws);

    /// <summary>Stale generations skipped (diagnostics).</summary>
    internal long StaleDraws => Interlocked.Read(ref this._staleDraws);

    private static System.Windows.Rect ScreenAreaFor(NormalizedCaptureRegion region, ScreenRectDiu window)
    {
        ScreenRectDiu area = window.Map(region.Left, region.Top, region.Width, region.Height);
        // At least 1 DIU each way, so the window is never zero-sized.
        return new System.Windows.Rect(area.Left, area.Top, Math.Max(1, area.Width), Math.Max(1, area.Height));
    }

    private static ScreenRectDiu PrimaryScreen()
    {
        // WPF works in device-independent units.
        return new ScreenRectDiu(
            0,
            0,
            SystemParameters.PrimaryScreenWidth,
            SystemParameters.PrimaryScreenHeight);
    }

    private static System.Windows.Rect ToRect(ScreenRectDiu r) => new(r.Left, r.Top, r.Width, r.Height);

    /// <summary>
    /// Present the current state for one result: an update renders, a
    /// cleared result clears, a held tick redraws nothing — the last overlay
    /// persists.
    /// </summary>
    internal void Show(RecognitionResult result, FilteredRecognition filtered)
    {
        ArgumentNullException.ThrowIfNull(filtered);
        // Results that arrive after Dispose are ignored without drawing.
        if (this._disposed)
        {
            return;
        }

        switch (filtered.Verdict)
        {
            // A held tick takes no sequence number, so a translation still in flight for the last
            // update may still draw.
            case RecognitionVerdict.Hold:
                return;

            case RecognitionVerdict.Cleared:
                // A clear takes its own sequence number, so a translation that started before the
                // clear and finishes afterwards is refused by TryClaim and cannot redraw over the
                // emptied overlay. The clear itself goes ahead whether or not the claim succeeds.
                lock (this._drawGate)
                {
                    this.TryClaim(Interlocked.Increment(ref this._renderSequence));
                    this.Marshal(() => this._overlay.SetText(null));
                }

                return;

            case RecognitionVerdict.Updated:
                this.Render(result, filtered);
                return;

            default:
                return;
        }
    }

    private void Render(RecognitionResult result, FilteredRecognition filtered)
    {
        // The sequence is taken when the capture arrives, not when its translation finishes.
        // Results are therefore ordered by capture order, and a slow older translation loses to a
        // faster newer one.
        long window = Interlocked.Increment(ref this._renderSequence);
        // With no translator, the OCR text is drawn directly and synchronously, under the same
        // sequence guard.
        if (this._translator is null)
        {
            RecognitionResult r = result;
            FilteredRecognition f = filtered;
            List<string> blockTexts = new();
            blockTexts.AddRange(filtered.Blocks.Select(block => block.Text));
            this.Draw(r, f, blockTexts, filtered.Text, window);
            return;
        }

        // Not awaited, so Show returns at once. TryClaim in Draw decides which of several
        // overlapping translations actually draws.
        _ = this.TranslateThenDrawAsync(result, filtered, window);
    }

    private async Task TranslateThenDrawAsync(RecognitionResult result, FilteredRecognition filtered, long sequence)
    {
        try
        {
            List<string> perBlock;
            string single;
            if (filtered.Blocks.Count > 0)
            {
                string[] all;
                // The batch call is used only for two or more blocks. A single block goes through
                // the per-text path.
                if (filtered.Blocks.Count > 1 && this._translator is ITranslationBatchProvider batch)
                {
                    all = await this.TranslateBatchOrSourceAsync(
                        batch, filtered.Blocks.Select(b => b.Text).ToList()).ConfigureAwait(false);
                }
                else
                {
                    string[] per = await Task.WhenAll(filtered.Blocks.Select(
                            block => this.TranslateOrSourceAsync(block.Text)))
                        .ConfigureAwait(false);
                    all = per;
                }

                perBlock = all.ToList();
                // When blocks are present, Draw uses perBlock, and single is never drawn.
                single = string.Empty;
            }
            else
            {
                perBlock = new List<string>();
                single = await this.TranslateOrSourceAsync(filtered.Text).ConfigureAwait(false);
            }

            this.Draw(result, filtered, perBlock, single, sequence);
            this.RefreshStatus();
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task<string[]> TranslateBatchOrSourceAsync(
        ITranslationBatchProvider batch,
        IReadOnlyList<string> sources)
    {
        string[] protectedSources = new string[sources.Count];
        IReadOnlyList<string>[] prompts = new IReadOnlyList<string>[sources.Count];
        for (int index = 0; index < sources.Count; index++)
        {
            // Each source is protected separately, and its prompts are kept at the same index so
            // the matching batch result can be restored.
            protectedSources[index] = KeyPromptProtector.Protect(sources[index], out prompts[index]);
        }

        Stopwatch started = Stopwatch.StartNew();
        var results = await batch.TranslateBatchAsync(
                protectedSources, this._fromLanguage, this._toLanguage, this._lifetime.Token)
            .ConfigureAwait(false);
        started.Stop();
        string[] texts = new string[sources.Count];
        for (int index = 0; index < sources.Count; index++)
        {
            if (results[index].IsSuccess)
            {
                // Every successful item records the whole batch's elapsed time, because the batch
                // has no per-item timing.
                this._health.RecordSuccess(started.Elapsed);
                texts[index] = KeyPromptProtector.Restore(results[index].Value!, prompts[index]);
            }
            else
            {
                this._health.RecordFailure(results[index].Error!);
                // A failed item keeps its source text, so one failure never blanks that block.
                texts[index] = sources[index];
            }
        }

        return texts;
    }

    private async Task<string> TranslateOrSourceAsync(string sourceText)
    {
        string protectedSource = KeyPromptProtector.Protect(sourceText, out var prompts);
        Stopwatch started = Stopwatch.StartNew();
        var result = await this._translator!.TranslateAsync(
                protectedSource,
                this._fromLanguage,
                this._toLanguage,
                this._lifetime.Token)
            .ConfigureAwait(false);
        started.Stop();
        if (result.IsSuccess)
        {
            this._health.RecordSuccess(started.Elapsed);
            return KeyPromptProtector.Restore(result.Value!, prompts);
        }

        this._health.RecordFailure(result.Error!);
        // Graceful degradation: a failed translation must never blank the
        // overlay — the source OCR text stays in place.
        return sourceText;
    }

    /// <summary>
    /// Drawn status line: the translator's health summary, else the notice.
    /// Marshalled only on change.
    /// </summary>
    private void RefreshStatus()
    {
        // The health summary takes priority. The notice shows only while the summary is blank.
        string? status = string.IsNullOrWhiteSpace(this._health.Status)
            ? this._notice
            : this._health.Status;
        // Ordinal comparison. Two nulls count as equal, so a repeated clear is not marshalled
        // again.
        if (string.Equals(status, this._shownStatus, StringComparison.Ordinal))
        {
            return;
        }

        this._shownStatus = status;
        this.Marshal(() => this._overlay.SetStatus(status));
    }

    /// <summary>
    /// Stale-handler guard: a translation that finishes after a newer capture
    /// was already drawn discards its own result. Only the greatest live
    /// generation may draw.
    /// </summary>
    private bool TryClaim(long sequence)
    {
        // Only a sequence strictly greater than the last drawn one wins. A tie or an older
        // sequence is counted as stale and refused. If another thread moves _drawnSequence between
        // the read and the swap, the loop retries against the value it saw, so _drawnSequence only
        // ever increases.
        long observed = Interlocked.Read(ref this._drawnSequence);
        for (;;)
        {
            if (sequence <= observed)
            {
                Interlocked.Increment(ref this._staleDraws);
                return false;
            }

            long witnessed = Interlocked.CompareExchange(ref this._drawnSequence, sequence, observed);
            if (witnessed == observed)
            {
                return true;
            }

            observed = witnessed;
        }
    }

    /// <summary>
    /// Fill the overlay for one generation: block results position one area
    /// per block (its text the per-block translation), otherwise the single
    /// text is drawn.
    /// </summary>
    private void Draw(
        RecognitionResult result,
        FilteredRecognition filtered,
        IReadOnlyList<string> perBlock,
        string single,
        long sequence)
    {
        lock (this._drawGate)
        {
            if (this._disposed || !this.TryClaim(sequence))
            {
                return;
            }

            Interlocked.Increment(ref this._draws);
            if (filtered.Blocks.Count > 0)
            {
                this.ShowBlocks(result, filtered.Blocks, perBlock);
            }
            else
            {
                this.Marshal(() => this._overlay.SetText(single));
            }
        }
    }

    /// <summary>
    /// Position and fill one overlay area per recognized block: translated
    /// text + color/background sampled from the capture pixels.
    /// </summary>
    private void ShowBlocks(
        RecognitionResult result,
        IReadOnlyList<RecognizedTextBlock> blocks,
        IReadOnlyList<string> texts)
    {
        List<OverlayBlock> placements = new(blocks.Count);
        WindowScreenPlacement? placement = this._gameWindow == 0
            ? null
            : GameWindowGeometry.TryGetPlacement(this._gameWindow);
        ScreenRectDiu window = placement?.Window ?? PrimaryScreen();
        ScreenRectDiu monitor = placement?.Monitor ?? PrimaryScreen();
        // The overlay window must cover the monitor holding the captured window.
        if (monitor != this._covered)
        {
            this._covered = monitor;
            this.Marshal(() => this._overlay.SetArea(monitor.Left, monitor.Top, monitor.Width, monitor.Height));
        }

        // Block rectangles are made relative to the overlay's top-left corner, since the overlay
        // window covers the whole monitor.
        System.Windows.Point containerOrigin = new(this._covered.Left, this._covered.Top);

        for (int index = 0; index < blocks.Count; index++)
        {
            Rect? overlayArea = ToOverlayArea(blocks[index], result, window, containerOrigin);
            if (overlayArea is not { } area)
            {
                continue;
            }

            (Color? foreground, double? fontSize, Color? background) = DetectStyle(
                blocks[index], result, area, this._autoFontSizeScale);
            // The size is still computed but dropped on fixed presets. The detected colors are
            // kept.
            if (!this._autoTextStyle)
            {
                fontSize = null;
            }

            placements.Add(new OverlayBlock(
                index < texts.Count ? texts[index] : blocks[index].Text,
                area,
                foreground,
                fontSize,
                Math.Max(1, blocks[index].LineCount),
                background));
        }

        TranslationTextAlignment alignment = this._textAlignment;
        // Remember the unscaled blocks (cheap re-apply on appearance changes).
        this._lastBlocks = placements;
        this._lastAlignment = alignment;
        IReadOnlyList<OverlayBlock> buffered = this.Scaled(placements);
        this.Marshal(() => this._overlay.SetBlocks(buffered, alignment));
    }

    /// <summary>
    /// Detected per-block style: text and background colors sampled from the
    /// captured pixels, and a font size from the overlay area's height per
    /// line times the engine scale, clamped.
    /// </summary>
    private static (Color? Foreground, double? FontSize, Color? Background) DetectStyle(
        RecognizedTextBlock block,
        RecognitionResult result,
        Rect overlayArea,
        double scale)
    {
        (uint? foreground, uint? background) = TextColorSampler.SampleColors(
            result.Pixels,
            result.PixelsWidth,
            result.PixelsHeight,
            block.Left,
            block.Top,
            block.Right,
            block.Bottom);
        Color? color = foreground is { } argb ? FromArgb(argb) : null;
        Color? bg = background is { } bgArgb ? FromArgb(bgArgb) : null;
        // A block's font size is its per-line height times the engine scale. For example, an area
        // 60 high with 2 lines gives 30, and 30 × 1.333 = 40px, which is then clamped to 14–96.
        // LineCount 0 is treated as one line.
        double perLine = overlayArea.Height / Math.Max(1, block.LineCount);
        double? fontSize = perLine <= 0
            ? null
            : Math.Clamp(perLine * scale, MinAutoFontSizePx, MaxAutoFontSizePx);
        return (color, fontSize, bg);
    }

    /// <summary>
    /// Font-size scale per OCR engine, applied to the detected per-line height.
    /// </summary>
    private static double AutoFontSizeScaleFor(TranslationOcrEngine engine)
        => engine == TranslationOcrEngine.Windows ? 0.75 : 1.333;

    /// <summary>
    /// Map one recognized block (result.Pixels' own pixel space) onto the
    /// monitor-local DIU position the overlay window occupies: block crop
    /// fraction → content pixels → screen → monitor-local DIU.
    /// Null for degenerate geometry.
    /// </summary>
    private static System.Windows.Rect? ToOverlayArea(
        RecognizedTextBlock block,
        RecognitionResult result,
        ScreenRectDiu window,
        System.Windows.Point origin)
    {
        // These checks prevent a division by zero below and drop blocks with no area.
        if (result.ContentWidth <= 0 || result.ContentHeight <= 0 || block.Width <= 0 || block.Height <= 0)
        {
            return null;
        }

        // Block coordinates are in result.Pixels, which may be a crop. Adding CropX/CropY moves
        // them into content pixels before dividing. For example, CropX 100, block.Left 50 and
        // ContentWidth 1000 give a left fraction of 0.15.
        double left = (double)(result.CropX + block.Left) / result.ContentWidth;
        double top = (double)(result.CropY + block.Top) / result.ContentHeight;
        double width = (double)block.Width / result.ContentWidth;
        double height = (double)block.Height / result.ContentHeight;

        ScreenRectDiu diu = window.Map(left, top, width, height);
        // Subtracting the overlay origin turns screen DIU into overlay-local DIU. Width and height
        // are at least 1.
        return new System.Windows.Rect(
            diu.Left - origin.X,
            diu.Top - origin.Y,
            Math.Max(1, diu.Width),
            Math.Max(1, diu.Height));
    }

    /// <summary>Marshal a drawing action to the application's dispatcher safely.</summary>
    private void Marshal(System.Action update)
    {
        try
        {
            // InvokeAsync does not wait. Updates queue on the dispatcher in call order, so a later
            // SetArea and SetBlocks run after earlier ones.
            this._application.Dispatcher.InvokeAsync(update);
        }
        catch (TaskCanceledException)
        {
            // Application shutting down.
        }
        catch (InvalidOperationException)
        {
            // Dispatcher no longer accepting work.
        }
    }

    /// <summary>
    /// The uint layout is 0xAARRGGBB, highest byte first.
    /// </summary>
    private static Color FromArgb(uint argb) => Color.FromArgb(
        (byte)((argb >> 24) & 0xFFu),
        (byte)((argb >> 16) & 0xFFu),
        (byte)((argb >> 8) & 0xFFu),
        (byte)(argb & 0xFFu));

    public void Dispose()
    {
        if (this._disposed)
        {
            return;
        }

        // The flag is set first so Show and Draw stop at once. Cancelling ends pending translation
        // calls, and the OperationCanceledException they raise is swallowed in
        // TranslateThenDrawAsync.
        this._disposed = true;
        this._lifetime.Cancel();
        this._lifetime.Dispose();
        try
        {
            // Invoke is synchronous, so the window is closed before Dispose returns, unlike the
            // queued drawing updates.
            this._application.Dispatcher.Invoke(this._overlay.Close);
        }
        catch (TaskCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
}
