using System.Collections.Generic;
using System.Linq;

namespace GalteNo.Domain.Translation;

/// <summary>
/// All user-tunable translation options. Immutable record — value equality compares every option.
/// </summary>
public sealed record TranslationSettings(
    TranslationProviderKind Provider,
    string? ApiKey,
    TranslationSpeedPreset SpeedPreset,
    int MinIntervalMs,
    string FontFamilyId,
    TranslationFontWeight FontWeight,
    double FontSizePx,
    uint TextColorArgb,
    uint BackgroundColorArgb,
    TranslationCaptureAreaMode CaptureAreaMode,
    double MinConfidence,
    double KeepConfidence,
    double WordMinConfidence,
    double MinWordCoverage,
    double SameTextSimilarity,
    TranslationOcrEngine OcrEngine,
    /// <summary>OCR worker threads; <c>0</c> = auto.</summary>
    int OcrThreads = TranslationSettings.DefaultOcrThreads,
    bool AutoTextStyle = TranslationSettings.DefaultAutoTextStyle,
    /// <summary>Overlay text alignment.</summary>
    TranslationTextAlignment TextAlignment = TranslationTextAlignment.Center,
    /// <summary>Model of the active provider. <c>null</c>/empty = the provider's default.</summary>
    string? ProviderModel = null,
    /// <summary>Endpoint override of the active provider. <c>null</c>/empty = the provider's fixed endpoint.</summary>
    string? ProviderBaseUrl = null,
    /// <summary>Whether games are switched to borderless automatically.</summary>
    bool AutoBorderless = false,
    /// <summary>The hotkeys, in their serialized text form.</summary>
    string? Hotkeys = null,
    /// <summary>Per-provider profiles (endpoint, default model, private key).</summary>
    ProviderProfiles? Providers = null,
    /// <summary>Scales every overlay size.</summary>
    double FontScale = 1.0,
    /// <summary>A soft tick when a hotkey fires (confirmation it registered).</summary>
    bool HotkeySound = true,
    /// <summary>Whether translation runs at all (ON by default).</summary>
    bool TranslatorEnabled = true,
    /// <summary>Whether this PC's recognized text is offered as a community suggestion (on by default).</summary>
    bool ShareTranslations = true,
    bool AutoPrepareAtmosphere = true,
    /// <summary>Whether each overlay block takes its text colour from the original text.</summary>
    bool AutoTextColor = true,
    /// <summary>Whether each overlay block takes its backdrop colour from behind the original text.</summary>
    bool AutoBackgroundColor = false) {

    /// <summary>
    /// The bundled overlay-text font family.
    /// </summary>
    public const string DefaultFontFamilyId = "Vazirmatn";

    /// <summary>Default base OCR confidence required to emit a line.</summary>
    public const double DefaultMinConfidence = 78.0;

    /// <summary>Default keep-threshold: once the sticky line shows, weaker reads of the same motionless text are accepted.</summary>
    public const double DefaultKeepConfidence = 65.0;

    /// <summary>Default per-word gating floor (used by providers re-projecting from a token stream).</summary>
    public const double DefaultWordMinConfidence = 50.0;

    /// <summary>Default required word-coverage fraction (used by providers re-projecting from a token stream).</summary>
    public const double DefaultMinWordCoverage = 0.50;

    /// <summary>Default same-text similarity gate for hover/diff churn.</summary>
    public const double DefaultSameTextSimilarity = 0.6;

    /// <summary>
    /// Windows OCR by default.
    /// </summary>
    public const TranslationOcrEngine DefaultOcrEngine = TranslationOcrEngine.Windows;

    /// <summary>
    /// Default text alignment: centered.
    /// </summary>
    public const TranslationTextAlignment DefaultTextAlignment = TranslationTextAlignment.Center;

    /// <summary>Default OCR thread count: <c>0</c> = auto.</summary>
    public const int DefaultOcrThreads = 0;

    /// <summary>Default for auto-fit/auto-style: on.</summary>
    public const bool DefaultAutoTextStyle = true;

    /// <summary>This provider's effective presentation (its endpoint, default model, and private key).</summary>
    public TranslationProviderProfile ProfileOf(TranslationProviderKind kind)
    {
        // The active provider's key, model and endpoint live in the top-level fields, not in
        // Providers, so those fields win; only the price is still read from the stored profile.
        if (kind == Provider)
            return new TranslationProviderProfile(ApiKey, ProviderModel, ProviderBaseUrl,
                Providers?.Get(kind).PricePerMillionTokens);

        // With no stored profiles, or none for this kind, an all-null profile is returned, so the
        // result is never null.
        return Providers?.Get(kind) ?? new TranslationProviderProfile(null, null, null, null);
    }

    /// <summary>
    /// This game's effective settings: a provider override switches to THAT provider — provider/key/profile —
    /// and otherwise the general settings stand untouched. An override whose provider has no key of its own
    /// stands untouched too: the game keeps the provider it already uses.
    /// </summary>
    public TranslationSettings ForGame(GameTranslationProfile? profile)
    {
        // A null profile or a null ProviderOverride means no override, and the general settings
        // are returned as the same instance.
        var kind = profile?.ProviderOverride;
        if (kind is not { } chosen || chosen == Provider)
            return this;

        // Read before the swap, while Provider still names the outgoing provider, so a chosen
        // provider's profile comes from Providers rather than the top-level fields.
        var profileOf = ProfileOf(chosen);
        // GoogleFree needs no key, so it is the only provider an override can switch to without
        // one; any other keyless choice leaves the general settings in place.
        if (chosen != TranslationProviderKind.GoogleFree && !profileOf.HasKey)
            return this;

        // The outgoing profile is remembered under the provider that WAS in use.
        var providers = (Providers ?? new ProviderProfiles()).With(Provider, ProfileOf(Provider));

        // Only the provider identity, key, model and endpoint change; fonts, thresholds, hotkeys
        // and every other option carry over from the general settings unchanged.
        return this with
        {
            Provider = chosen,
            ApiKey = chosen == TranslationProviderKind.GoogleFree ? null : profileOf.ApiKey,
            ProviderModel = profileOf.Model,
            ProviderBaseUrl = profileOf.BaseUrl,
            Providers = providers,
        };
    }

    /// <summary>
    /// The provider presentations a call can switch to — one "translate with…" shortcut each, in a fixed order
    /// (the in-use first). One shape for every provider: identity + endpoint + model.
    /// Free carries no account, so its row is always offered; a keyed provider is offered only once it has a key.
    /// </summary>
    public IReadOnlyList<ProviderChoice> ProviderChoices()
    {
        // At most five rows: the in-use provider first, then GoogleFree, Gemini, OpenAi and GapGpt
        // in that order.
        var choices = new List<ProviderChoice>();
        foreach (var kind in new[] { Provider, TranslationProviderKind.GoogleFree, TranslationProviderKind.Gemini, TranslationProviderKind.OpenAi, TranslationProviderKind.GapGpt })
        {
            // The in-use provider also appears in the fixed list, so without this check it would
            // be offered twice. For example, with Provider = Gemini the order becomes Gemini,
            // GoogleFree, OpenAi, GapGpt.
            if (choices.Any(c => c.Kind == kind))
                continue;

            // GoogleFree is always offered and carries no key, model or endpoint, even when it is
            // the in-use provider.
            if (kind == TranslationProviderKind.GoogleFree)
            {
                choices.Add(new ProviderChoice(kind, null, null, null));
                continue;
            }

            // For the in-use provider, this resolves to the top-level ApiKey, ProviderModel and
            // ProviderBaseUrl.
            var profile = ProfileOf(kind);
            // A keyed provider without a key is left out entirely, so the list can hold only
            // GoogleFree.
            if (profile.HasKey)
                choices.Add(new ProviderChoice(kind, profile.ApiKey, profile.Model, profile.BaseUrl));
        }

        // Never empty, because GoogleFree is always added.
        return choices;
    }

    /// <summary>The pacing floor (ms) implied by a speed preset, for when the user hasn't pinned an exact value.</summary>
    public static int MinIntervalForPreset(TranslationSpeedPreset preset) => preset switch
    {
        TranslationSpeedPreset.Fast => 250,
        TranslationSpeedPreset.Accurate => 800,
        _ => 400,
    };

    /// <summary>
    /// The defaults — every setting at its designed value.
    /// </summary>
    public static TranslationSettings Default { get; } = new(
        Provider: TranslationProviderKind.GoogleFree,
        ApiKey: null,
        SpeedPreset: TranslationSpeedPreset.Balanced,
        MinIntervalMs: 400,
        FontFamilyId: DefaultFontFamilyId,
        FontWeight: TranslationFontWeight.Regular,
        FontSizePx: 30.0,
        TextColorArgb: 0xFFF5F5EE,
        BackgroundColorArgb: 0x00000000,
        CaptureAreaMode: TranslationCaptureAreaMode.WholeGameWindow,
        MinConfidence: DefaultMinConfidence,
        KeepConfidence: DefaultKeepConfidence,
        WordMinConfidence: DefaultWordMinConfidence,
        MinWordCoverage: DefaultMinWordCoverage,
        SameTextSimilarity: DefaultSameTextSimilarity,
        OcrEngine: TranslationOcrEngine.Windows,
        OcrThreads: DefaultOcrThreads,
        AutoTextStyle: DefaultAutoTextStyle,
        TextAlignment: DefaultTextAlignment,
        ProviderModel: null,
        ProviderBaseUrl: null,
        AutoBorderless: false,
        Hotkeys: null,
        Providers: null,
        FontScale: 1.0,
        HotkeySound: true,
        TranslatorEnabled: true,
        ShareTranslations: true,
        AutoPrepareAtmosphere: true);
}
