using System.Windows;
using System.Windows.Interop;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Capture;
using GalteNo.TranslationAgent.Ocr;
using GalteNo.TranslationAgent.Overlay;
using GalteNo.TranslationAgent.Translation;

namespace GalteNo.TranslationAgent;

/// <summary>One recognition pass and what the filter made of it.</summary>
internal sealed record PipelinePass(RecognitionResult Result, FilteredRecognition Filtered);

/// <summary>
/// The chain a served session runs: the game window is captured, each pass is read, screened by
/// the recognition filter and handed to the overlay presenter, which translates through the
/// cache and draws. The same chain <c>--capture</c> builds inline, plus what the player's keys
/// change while it runs: pause, look, translator, reader and areas.
/// </summary>
internal sealed class TranslationPipeline : IDisposable
{
    private readonly Application _application;
    private readonly AgentOptions _options;
    private IOcrEngine _engine;
    private RecognitionFilter _filter;
    private GameWindowCaptureService? _capture;
    private AreaEditorWindow? _editor;
    private string? _notice;
    private string? _styleBrief;

    private TranslationPipeline(Application application, AgentOptions options, IOcrEngine engine, InMemoryTranslationCache cache, GlossaryStore glossary, CachingTranslationProvider? translator)
    {
        _application = application;
        _options = options;
        _engine = engine;
        _filter = NewFilter(engine);
        Cache = cache;
        Glossary = glossary;
        Translator = translator;
        CurrentProvider = options.Provider;
        CurrentOcrEngine = options.OcrEngine;
        _styleBrief = options.StyleBrief;
    }

    /// <summary>Raised for every pass, on the capture's thread.</summary>
    public event EventHandler<PipelinePass>? PassCompleted;

    /// <summary>The overlay, once <see cref="Begin"/> has run.</summary>
    public LiveOverlayPresenter? Presenter { get; private set; }

    public InMemoryTranslationCache Cache { get; }

    public GlossaryStore Glossary { get; }

    /// <summary>Null when translation is off.</summary>
    public CachingTranslationProvider? Translator { get; }

    public bool IsSelecting => _editor is not null;

    /// <summary>Whether the last selection ended because the player cancelled it.</summary>
    public bool LastSelectionCancelled { get; private set; }

    public string CapturedWindowName => _capture?.CapturedWindowName ?? string.Empty;

    public nint CapturedWindowHandle => _capture?.CapturedWindowHandle ?? 0;

    public bool IsPaused { get; private set; }

    public CaptureAreas CurrentAreas { get; private set; } = CaptureAreas.Whole;

    public TranslationProviderKind CurrentProvider { get; private set; }

    public TranslationOcrEngine CurrentOcrEngine { get; private set; }

    public AppearanceSnapshot? CurrentLook => Presenter?.Look;

    /// <summary>
    /// The chain around an initialised engine, which it then owns. Fails when the translator
    /// the options name cannot be built.
    /// </summary>
    public static Result<TranslationPipeline> Create(Application application, AgentOptions options, IOcrEngine engine, int persistentCacheCapacity)
    {
        var cache = new InMemoryTranslationCache(persistentCacheCapacity);
        var glossary = new GlossaryStore();
        CachingTranslationProvider? translator = null;
        if (options.Translate)
        {
            var built = TranslationProviderFactory.Create(options.Provider, options.ApiKey, options.ProviderModel, options.ProviderBaseUrl);
            if (built.IsFailure)
            {
                return Result.Failure<TranslationPipeline>(built.Error);
            }

            translator = new CachingTranslationProvider(new GlossaryApplyingProvider(built.Value, glossary), cache, options.ContentId, ownsInner: true);
            translator.SetStyleBrief(options.StyleBrief ?? string.Empty);
        }

        return Result.Success(new TranslationPipeline(application, options, engine, cache, glossary, translator));
    }

    public void SetStyleBrief(string? brief)
    {
        _styleBrief = brief;
        Translator?.SetStyleBrief(brief ?? string.Empty);
    }

    public void SetNotice(string? notice)
    {
        _notice = notice;
        Presenter?.SetNotice(notice);
    }

    /// <summary>
    /// Starts capturing the game window, or the one the player picks when it is 0. A capture of
    /// that window already running is kept.
    /// </summary>
    public async Task<Result> AttachAsync(nint owner, nint gameWindow)
    {
        if (_capture is not null && (gameWindow == 0 || _capture.CapturedWindowHandle == gameWindow))
        {
            return Result.Success();
        }

        await StopCaptureAsync().ConfigureAwait(true);
        // The overlay follows the window it was placed over, so another window gets a new one.
        Presenter?.Dispose();
        Presenter = null;
        var capture = new GameWindowCaptureService(_engine, TimeSpan.FromMilliseconds(_options.MinIntervalMs));
        var started = await capture.StartAsync(owner, gameWindow).ConfigureAwait(true);
        if (started.IsFailure)
        {
            await capture.DisposeAsync().ConfigureAwait(true);
            return started;
        }

        capture.Recognized += OnRecognized;
        _capture = capture;
        return Result.Success();
    }

    /// <summary>
    /// Opens the area editor over a still frame of the captured window; the edited layouts, or
    /// null when the player cancelled, the selection was replaced, or no frame came.
    /// </summary>
    public async Task<AreaProfiles?> SelectRegionAsync(nint owner, AreaProfiles layouts, bool suggestAreas)
    {
        LastSelectionCancelled = false;
        var capture = _capture;
        if (capture is null)
        {
            return null;
        }

        var timeout = TimeSpan.FromSeconds(5);
        var first = await capture.CaptureSnapshotAsync(timeout).ConfigureAwait(true);
        if (first.IsFailure)
        {
            return null;
        }

        var editor = new AreaEditorWindow(
            first.Value,
            layouts,
            async () =>
            {
                var frame = await capture.CaptureSnapshotAsync(timeout).ConfigureAwait(true);
                return frame.IsSuccess ? frame.Value : null;
            },
            suggestAreas ? frame => capture.AnalyzeFrameAsync(frame, CaptureAreas.Whole) : null);
        new WindowInteropHelper(editor).Owner = owner;
        _editor = editor;
        try
        {
            editor.ShowDialog();
        }
        finally
        {
            _editor = null;
        }

        LastSelectionCancelled = editor.Chosen is null && !editor.Replaced;
        return editor.Chosen;
    }

    /// <summary>Closes an open editor without a result; false when none is open.</summary>
    public bool CancelRegionSelection()
    {
        if (_editor is not { } editor)
        {
            return false;
        }

        editor.Replace();
        return true;
    }

    /// <summary>
    /// Reads these areas from now on, drawing over the game with this look. Runs on the UI thread.
    /// </summary>
    public void Begin(CaptureAreas areas, TranslationSettings appearance, TranslationOverlayFont font)
    {
        if (_capture is not { } capture)
        {
            return;
        }

        CurrentAreas = areas;
        _filter.Reset();
        // The overlay covers the game's monitor and places every block itself, so a change of
        // areas keeps it and the look the player set on it.
        if (Presenter is null)
        {
            Presenter = LiveOverlayPresenter.Create(_application, areas.Bounding, appearance, true, Translator,
                _options.Language, _options.TargetLanguage, font, capture.CapturedWindowHandle);
            Presenter.SetNotice(_notice);
        }

        capture.BeginRecognition(areas, withLayout: true, _options.Words);
        IsPaused = false;
    }

    /// <summary>Pauses reading and hides the overlay, or resumes both.</summary>
    public void SetActive(bool active)
    {
        if (_capture is not { } capture)
        {
            return;
        }

        if (active)
        {
            capture.ResumeRecognition();
        }
        else
        {
            capture.PauseRecognition();
        }

        Presenter?.SetVisible(active);
        IsPaused = !active;
    }

    public string? CycleTextAlignment() => Presenter?.CycleAlignment();

    public bool? ToggleTextColorMode() => Presenter?.ToggleAutoColor();

    public string? AdjustFont(int direction) => Presenter?.AdjustFont(direction);

    public int? AdjustBackground(int direction) => Presenter?.AdjustBackground(direction);

    /// <summary>Translates with another provider from now on; the cache and the style brief stay.</summary>
    public Result SwitchProvider(TranslationProviderKind kind, string? apiKey, string? model, string? baseUrl)
    {
        if (Translator is null)
        {
            return Result.Failure(new Error("Translation.Off", "ترجمه در این نشست خاموش است."));
        }

        var built = TranslationProviderFactory.Create(kind, apiKey, model, baseUrl);
        if (built.IsFailure)
        {
            return built;
        }

        Translator.SwitchInner(new GlossaryApplyingProvider(built.Value, Glossary));
        Translator.SetStyleBrief(_styleBrief ?? string.Empty);
        CurrentProvider = kind;
        return Result.Success();
    }

    /// <summary>
    /// Loads another reader and swaps it in without stopping the capture; the running one stays
    /// when the new one fails to load.
    /// </summary>
    public async Task<Result> SwitchOcrEngineAsync(TranslationOcrEngine kind)
    {
        var options = _options with { OcrEngine = kind, DualPass = kind != TranslationOcrEngine.Rapid };
        var next = AgentEngineFactory.Create(options);
        var initialized = await Task.Run(() => next.Initialize(new OcrEngineOptions(options.Language, [], options.ZoomFactor,
            options.SaveDebugCaptures, options.Preprocess, options.LocalRadius, options.LocalGain, options.OcrThreads))).ConfigureAwait(true);
        if (initialized.IsFailure)
        {
            next.Dispose();
            return initialized;
        }

        var previous = _capture is { } capture ? await capture.SwapEngineAsync(next).ConfigureAwait(true) : _engine;
        _engine = next;
        // Whether confidence can be screened on depends on the reader.
        _filter = NewFilter(next);
        CurrentOcrEngine = kind;
        previous.Dispose();
        return Result.Success();
    }

    public Task StopAsync() => StopCaptureAsync();

    private async Task StopCaptureAsync()
    {
        if (_capture is { } capture)
        {
            _capture = null;
            capture.Recognized -= OnRecognized;
            await capture.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void OnRecognized(object? sender, RecognitionResult result)
    {
        // Failed passes go through the filter too, so its pass-to-pass state sees every pass.
        var filtered = _filter.Apply(result.Outcome);
        Presenter?.Show(result, filtered);
        PassCompleted?.Invoke(this, new PipelinePass(result, filtered));
    }

    private RecognitionFilter NewFilter(IOcrEngine engine) => new(
        _options.MinConfidence,
        _options.KeepConfidence,
        _options.WordMinConfidence,
        _options.MinWordCoverage,
        _options.SameTextSimilarity,
        engine.ReportsConfidence);

    /// <summary>
    /// Hands the player's glossary terms found in each text to a provider that takes them, so a
    /// name is translated the same way every time, and counts each term's use.
    /// </summary>
    private sealed class GlossaryApplyingProvider(ITranslationProvider inner, GlossaryStore glossary) : ITranslationProvider, IStyleAwareProvider, IDisposable
    {
        public string ProviderId => inner.ProviderId;

        public void SetStyleBrief(string brief) => (inner as IStyleAwareProvider)?.SetStyleBrief(brief);

        public Task<Result<string>> TranslateAsync(string sourceText, string fromLanguage, string toLanguage, CancellationToken cancellationToken = default)
        {
            var used = inner is IGlossaryAwareProvider
                ? glossary.Index.Find(sourceText).Select(m => m.Entry).DistinctBy(e => e.Key).ToList()
                : [];
            if (used.Count == 0)
            {
                return inner.TranslateAsync(sourceText, fromLanguage, toLanguage, cancellationToken);
            }

            glossary.Touch(used);
            return ((IGlossaryAwareProvider)inner).TranslateWithGlossaryAsync(sourceText, fromLanguage, toLanguage,
                used.Select(e => (e.Term, e.Translation)).ToList(), cancellationToken);
        }

        public void Dispose() => (inner as IDisposable)?.Dispose();
    }

    public void Dispose()
    {
        Presenter?.Dispose();
        Presenter = null;
        Translator?.Dispose();
        _engine.Dispose();
    }
}
