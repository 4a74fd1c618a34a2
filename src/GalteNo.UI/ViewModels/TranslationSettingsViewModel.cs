using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Domain.Translation;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The translator settings page: provider and key, speed, OCR engine, overlay text, hotkeys,
/// per-game caches and the glossaries list. Edits are kept until Save.
/// </summary>
public sealed partial class TranslationSettingsViewModel(ITranslationSettingsService service) : ObservableObject
{
    private TranslationSettings? _loaded;

    public IReadOnlyList<TranslationProviderChoice> Providers { get; } =
    [
        new(TranslationProviderKind.GoogleFree, "گوگل (رایگان)", false),
        new(TranslationProviderKind.Gemini, "Gemini", true),
        new(TranslationProviderKind.OpenAi, "OpenAI", true),
        new(TranslationProviderKind.GapGpt, "GapGPT", true),
    ];

    public IReadOnlyList<SpeedPresetChoice> SpeedPresets { get; } =
    [
        new(TranslationSpeedPreset.Fast, "سریع", "ترجمه زودتر می‌رسد؛ ممکن است گاهی ناقص باشد."),
        new(TranslationSpeedPreset.Balanced, "متعادل", "میان سرعت و دقت."),
        new(TranslationSpeedPreset.Accurate, "دقیق", "متن با دقت بیشتری خوانده می‌شود؛ کمی کندتر."),
    ];

    public IReadOnlyList<OcrEngineChoice> OcrEngines { get; } =
    [
        new(TranslationOcrEngine.Windows, "Windows", "موتور خواندن متن خود ویندوز."),
        new(TranslationOcrEngine.Rapid, "Rapid", "موتور جداگانه؛ روی متن‌های کوچک بهتر است."),
        new(TranslationOcrEngine.Tesseract, "Tesseract", "موتور قدیمی‌تر، برای مقایسه."),
    ];

    public IReadOnlyList<TranslationTextAlignmentOption> TextAlignments { get; } =
    [
        new(TranslationTextAlignment.Right, "راست"),
        new(TranslationTextAlignment.Center, "وسط"),
        new(TranslationTextAlignment.Left, "چپ"),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsKey))]
    private TranslationProviderChoice? _provider;

    [ObservableProperty] private string _apiKey = string.Empty;
    [ObservableProperty] private SpeedPresetChoice? _speedPreset;
    [ObservableProperty] private OcrEngineChoice? _ocrEngine;
    [ObservableProperty] private TranslationTextAlignmentOption? _textAlignment;
    [ObservableProperty] private double _fontSizePx;
    [ObservableProperty] private double _fontScale;
    [ObservableProperty] private bool _autoBorderless;
    [ObservableProperty] private bool _hotkeySound;
    [ObservableProperty] private bool _translatorEnabled;
    [ObservableProperty] private bool _shareTranslations;
    [ObservableProperty] private bool _autoPrepareAtmosphere;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public bool NeedsKey => Provider?.RequiresKey == true;

    public ObservableCollection<HotkeyRowViewModel> Hotkeys { get; } = [];
    public ObservableCollection<CacheGameRow> Caches { get; } = [];
    public ObservableCollection<GameGlossaryInfo> GameGlossaries { get; } = [];

    public async Task LoadAsync()
    {
        var settings = _loaded = await service.GetAsync();
        Provider = Providers.FirstOrDefault(p => p.Kind == settings.Provider);
        ApiKey = settings.ApiKey ?? string.Empty;
        SpeedPreset = SpeedPresets.FirstOrDefault(p => p.Preset == settings.SpeedPreset);
        OcrEngine = OcrEngines.FirstOrDefault(e => e.Engine == settings.OcrEngine);
        TextAlignment = TextAlignments.FirstOrDefault(a => a.Value == settings.TextAlignment);
        FontSizePx = settings.FontSizePx;
        FontScale = settings.FontScale;
        AutoBorderless = settings.AutoBorderless;
        HotkeySound = settings.HotkeySound;
        TranslatorEnabled = settings.TranslatorEnabled;
        ShareTranslations = settings.ShareTranslations;
        AutoPrepareAtmosphere = settings.AutoPrepareAtmosphere;

        var hotkeys = TranslationHotkeys.Parse(settings.Hotkeys);
        Hotkeys.Clear();
        foreach (var action in TranslationHotkeys.Actions)
        {
            Hotkeys.Add(new HotkeyRowViewModel(action, hotkeys[action]));
        }

        await LoadCachesAsync();
        await RefreshGlossaryAsync();
    }

    public async Task RefreshGlossaryAsync()
    {
        var games = await service.GetGlossaryGamesAsync();
        GameGlossaries.Clear();
        foreach (var game in games)
        {
            GameGlossaries.Add(game);
        }
    }

    private async Task LoadCachesAsync()
    {
        var caches = await service.GetCachesAsync();
        Caches.Clear();
        foreach (var cache in caches)
        {
            Caches.Add(new CacheGameRow(cache));
        }
    }

    /// <summary>The hotkeys as edited, with each row's problem shown on that row; null when one is unusable.</summary>
    private TranslationHotkeys? EditedHotkeys()
    {
        var hotkeys = Hotkeys.Aggregate(TranslationHotkeys.Default, (all, row) => all.With(row.Action, row.Gesture));
        var problems = hotkeys.Validate();
        foreach (var row in Hotkeys)
        {
            row.Error = problems.GetValueOrDefault(row.Action) ?? string.Empty;
        }
        return problems.Count == 0 ? hotkeys : null;
    }

    private TranslationSettings? Edited()
    {
        var hotkeys = EditedHotkeys();
        if (_loaded is null || hotkeys is null)
        {
            return null;
        }

        return _loaded with
        {
            Provider = Provider?.Kind ?? _loaded.Provider,
            ApiKey = string.IsNullOrWhiteSpace(ApiKey) ? null : ApiKey.Trim(),
            SpeedPreset = SpeedPreset?.Preset ?? _loaded.SpeedPreset,
            OcrEngine = OcrEngine?.Engine ?? _loaded.OcrEngine,
            TextAlignment = TextAlignment?.Value ?? _loaded.TextAlignment,
            FontSizePx = FontSizePx,
            FontScale = FontScale,
            AutoBorderless = AutoBorderless,
            HotkeySound = HotkeySound,
            TranslatorEnabled = TranslatorEnabled,
            ShareTranslations = ShareTranslations,
            AutoPrepareAtmosphere = AutoPrepareAtmosphere,
            Hotkeys = hotkeys.Serialize(),
        };
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var settings = Edited();
        if (settings is null)
        {
            StatusMessage = "بعضی کلیدهای میان‌بر قابل استفاده نیستند؛ پیام هر ردیف را ببینید.";
            return;
        }

        var result = await service.SaveAsync(settings);
        if (result.IsSuccess)
        {
            _loaded = settings;
        }
        StatusMessage = result.IsSuccess ? "تنظیمات فارسی‌ساز ذخیره شد." : result.Error.Message;
    }

    [RelayCommand]
    private async Task TestProviderAsync()
    {
        var settings = Edited();
        if (settings is null)
        {
            return;
        }

        StatusMessage = "در حال آزمودن سرویس ترجمه…";
        var result = await service.TestProviderAsync(settings);
        StatusMessage = result.IsSuccess ? result.Value : result.Error.Message;
    }

    [RelayCommand]
    private void ResetHotkey(HotkeyRowViewModel? row)
    {
        if (row is not null)
        {
            row.Gesture = TranslationHotkeys.DefaultFor(row.Action);
        }
    }

    /// <summary>The first press asks for confirmation on the row; the second clears that game's cache.</summary>
    [RelayCommand]
    private async Task ClearCacheAsync(CacheGameRow? row)
    {
        if (row is null)
        {
            return;
        }

        if (!row.IsConfirming)
        {
            row.IsConfirming = true;
            return;
        }

        var result = await service.ClearCacheAsync(row.Info.ContentId);
        StatusMessage = result.IsSuccess ? string.Empty : result.Error.Message;
        await LoadCachesAsync();
    }

    [RelayCommand]
    private async Task ClearAllCachesAsync()
    {
        if (!MessageModal.Confirm("پاک کردن همه‌ی حافظه‌های ترجمه", "ترجمه‌های ذخیره‌شده‌ی همه‌ی بازی‌ها پاک شود؟", "پاک کن", "انصراف", danger: true))
        {
            return;
        }

        var result = await service.ClearAllCachesAsync();
        StatusMessage = result.IsSuccess ? "حافظه‌ی ترجمه‌ی همه‌ی بازی‌ها پاک شد." : result.Error.Message;
        await LoadCachesAsync();
    }

    [RelayCommand]
    private void OpenGlossaryGames() => ModalWindow.PlaceOver(new TranslationGamesWindow(this));
}
