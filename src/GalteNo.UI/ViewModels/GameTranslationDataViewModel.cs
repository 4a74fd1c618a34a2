/*
 * Gathers one game's translation data for a settings page and lets the player change or clear it
 * through the translation settings service. LoadAsync must run first: it fills Regions with this
 * game's saved capture regions only, rebuilds ProviderChoices, selects the stored override and
 * wraps the cache row. Both clear commands call the service, put its success text or error message
 * in StatusMessage, then run LoadAsync again so the page matches the stored state. A provider
 * picked by the player is saved through OnGameProviderChanged, except while LoadAsync itself
 * assigns the value.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Domain.Translation;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The Settings page for all of a game's translation data, in one place: the game's
/// captured areas (so they can be cleared without hunting through the global list), its
/// translation-engine override (free Google / Gemini / GPT), and its translation cache.
/// </summary>
public sealed partial class GameTranslationDataViewModel : ObservableObject
{
    private readonly ITranslationSettingsService _service;
    private readonly int _contentId;

    public ObservableCollection<SavedCaptureRegion> Regions { get; } = [];

    public ObservableCollection<GameProviderChoice> ProviderChoices { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCache))]
    private CacheGameRow? _cache;

    [ObservableProperty]
    private GameAtmosphereViewModel? _atmosphere;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _duplicateNote = string.Empty;

    [ObservableProperty]
    private TranslationProviderKind? _gameProvider;

    /// <summary>
    /// Set only while LoadAsync rebuilds the choices and assigns GameProvider, so that assignment
    /// is not written back to the service as if the player had picked it.
    /// </summary>
    private bool _loadingProvider;

    public GameTranslationDataViewModel(ITranslationSettingsService service, int contentId)
    {
        _service = service;
        _contentId = contentId;
    }

    public int ContentId => _contentId;

    /// <summary>
    /// Started without being awaited from OnGameProviderChanged, so its outcome reaches the player
    /// only through StatusMessage; a null value removes the override and the game follows the
    /// global settings.
    /// </summary>
    private async Task SaveProviderAsync(TranslationProviderKind? value)
    {
        var result = await _service.SetGameProviderAsync(_contentId, value).ConfigureAwait(true);
        StatusMessage = result.IsFailure
            ? result.Error.Message
            : value is null
                ? "این بازی از انتخاب تنظیمات پیروی می‌کند. از اجرای بعدی اعمال می‌شود."
                : "موتور ترجمه‌ی این بازی ذخیره شد. از اجرای بعدی اعمال می‌شود.";
    }

    /// <summary>
    /// Computed from the collection, so LoadAsync raises its change notice by hand after refilling
    /// Regions.
    /// </summary>
    public bool HasRegions => Regions.Count > 0;

    public bool HasCache => Cache is not null;

    [RelayCommand]
    private async Task ClearRegionAsync(SavedCaptureRegion? region)
    {
        if (region is null)
            return;

        var result = await _service.ClearCaptureRegionAsync(region.ContentId).ConfigureAwait(true);
        StatusMessage = result.IsSuccess
            ? "ناحیه پاک شد. دفعه\u200Cی بعد با کلید «انتخاب ناحیه\u200Cی جدید» (پیش\u200Cفرض Ctrl+Shift+N) دوباره پرسیده می\u200Cشود."
            : result.Error.Message;

        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ClearCacheAsync()
    {
        if (Cache is null)
            return;

        // Two presses: the first arms the confirmation, the second does it.
        if (!Cache.IsConfirming)
        {
            Cache.IsConfirming = true;
            return;
        }

        var result = await _service.ClearCacheAsync(_contentId).ConfigureAwait(true);
        StatusMessage = result.IsSuccess ? "حافظه‌ی ترجمه‌ی این بازی پاک شد." : result.Error.Message;

        await LoadAsync().ConfigureAwait(true);
    }

    public async Task LoadAsync()
    {
        var regions = await _service.GetSavedRegionsAsync().ConfigureAwait(true);

        Regions.Clear();
        // GetSavedRegionsAsync returns regions for every game; only rows whose ContentId matches
        // this page's game are kept.
        foreach (var region in regions.Where(r => r.ContentId == _contentId))
            Regions.Add(region);

        OnPropertyChanged(nameof(HasRegions));

        var settings = await _service.GetAsync().ConfigureAwait(true);
        var override_ = await _service.GetGameProviderAsync(_contentId).ConfigureAwait(true);

        _loadingProvider = true;
        try
        {
            ProviderChoices.Clear();
            // The entry with a null kind comes first and stands for no override, so choosing it
            // clears the game's own setting.
            ProviderChoices.Add(new GameProviderChoice(null, "پیروی از تنظیمات"));
            foreach (var choice in settings.ProviderChoices())
                ProviderChoices.Add(new GameProviderChoice(choice.Kind, ProviderTitle(choice.Kind)));

            // An override pointing at a provider nobody has since configured should still
            // be shown as set, so it can be cleared or changed.
            if (override_ is { } kind && ProviderChoices.All(c => c.Kind != kind))
                ProviderChoices.Add(new GameProviderChoice(kind, ProviderTitle(kind) + " (کلید ندارد)"));

            GameProvider = override_;
        }
        finally
        {
            _loadingProvider = false;
        }

        var caches = await _service.GetCachesAsync().ConfigureAwait(true);
        var cache = caches.FirstOrDefault(c => c.ContentId == _contentId);
        // Null when the service lists no cache for this game, which makes HasCache false and hides
        // the cache controls bound to it.
        Cache = cache is null ? null : new CacheGameRow(cache);
    }

    /// <summary>
    /// Kinds without a title here fall back to the enum member's name.
    /// </summary>
    private static string ProviderTitle(TranslationProviderKind kind) => kind switch
    {
        TranslationProviderKind.GoogleFree => "گوگل (رایگان)",
        TranslationProviderKind.Gemini => "Gemini",
        TranslationProviderKind.OpenAi => "GPT / OpenAI",
        TranslationProviderKind.GapGpt => "GapGPT",
        _ => kind.ToString(),
    };

    partial void OnGameProviderChanged(TranslationProviderKind? value)
    {
        if (_loadingProvider)
            return;

        // The returned task is discarded, so the setter returns at once and the save finishes in
        // the background.
        _ = SaveProviderAsync(value);
    }
}

/// <summary>
/// A null Kind means the game follows the global settings; Title is the text shown in the picker.
/// </summary>
public sealed record GameProviderChoice(TranslationProviderKind? Kind, string Title);
