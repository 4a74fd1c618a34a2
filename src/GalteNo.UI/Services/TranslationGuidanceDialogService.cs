using GalteNo.AppServices;
using GalteNo.Domain.Translation;
using GalteNo.UI.Views;

namespace GalteNo.UI.Services;

/// <summary>Shows the first-translation guidance with the player's own hotkeys; true when confirmed.</summary>
public sealed class TranslationGuidanceDialogService(ITranslationSettingsService settings) : ITranslationGuidanceDialogService
{
    public async Task<bool> ConfirmAsync(string gameTitle, bool willAskForRegion)
    {
        var hotkeys = TranslationHotkeys.Parse((await settings.GetAsync()).Hotkeys);
        return new TranslationGuidanceWindow(gameTitle, willAskForRegion, hotkeys).PlaceOver() == true;
    }
}
