/*
 * Drives the translator and notification settings view models against the real settings services
 * of an AppHost, then reads back what the services store. The translator test shows that a save
 * with a duplicated hotkey writes nothing at all, and that the same page saves once the conflict
 * is reset. The notification test shows that each change is written without any save call and that
 * the toast length is clamped.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Translation;
using GalteNo.Tests.AppServices;
using GalteNo.UI.ViewModels;

namespace GalteNo.Tests.UI;

/// <summary>The settings pages the launcher writes through its services.</summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class SettingsPagesTests
{
    [Fact]
    public async Task Translator_settings_are_saved_and_a_hotkey_given_twice_is_refused_on_its_rows()
    {
        await using var app = await AppHost.StartAsync();
        var page = new TranslationSettingsViewModel(app.Get<ITranslationSettingsService>());
        await page.LoadAsync();
        page.Provider = page.Providers.Single(p => p.Kind == TranslationProviderKind.Gemini);
        // The surrounding spaces are trimmed on save, as the later check for "key" shows.
        page.ApiKey = " key ";
        var toggle = page.Hotkeys.Single(r => r.Action == TranslationHotkeyAction.Toggle);
        var help = page.Hotkeys.Single(r => r.Action == TranslationHotkeyAction.Help);
        // Giving Toggle the Help gesture makes two rows share one hotkey.
        toggle.Gesture = help.Gesture;

        await page.SaveCommand.ExecuteAsync(null);
        Assert.True(toggle.HasError && help.HasError);
        // The refused save wrote nothing, so the stored provider is still GoogleFree.
        Assert.Equal(TranslationProviderKind.GoogleFree, (await app.Get<ITranslationSettingsService>().GetAsync()).Provider);

        // Resetting the toggle row returns it to its default gesture, which clears the conflict on
        // both rows.
        page.ResetHotkeyCommand.Execute(toggle);
        await page.SaveCommand.ExecuteAsync(null);
        Assert.False(help.HasError);
        var saved = await app.Get<ITranslationSettingsService>().GetAsync();
        Assert.Equal(TranslationProviderKind.Gemini, saved.Provider);
        Assert.Equal("key", saved.ApiKey);
        // With no hotkey left changed, the stored Hotkeys is null.
        Assert.Null(saved.Hotkeys);
    }

    [Fact]
    public async Task Notification_switches_are_saved_as_they_change_with_the_toast_length_kept_in_range()
    {
        await using var app = await AppHost.StartAsync();
        var preferences = app.Get<INotificationPreferences>();
        await preferences.LoadAsync();
        var page = new NotificationSettingsViewModel(preferences);

        page.Download = false;
        // 40 is above the maximum, so the stored value is clamped to MaxSeconds.
        page.ToastSeconds = 40;

        // The page's changes reach the preferences without being awaited here, so the test polls
        // until the clamped value appears.
        await AppHost.WaitUntilAsync(() => preferences.Current.ToastSeconds == NotificationPreferences.MaxSeconds);
        Assert.False(preferences.Current.Download);
        // Reloading from storage shows the change was persisted and not only held in memory.
        await preferences.LoadAsync();
        Assert.False(preferences.Current.Download);
    }
}
