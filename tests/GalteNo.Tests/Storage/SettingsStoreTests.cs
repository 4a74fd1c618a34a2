/*
 * Checks the repositories for notifications, key-value pairs, app settings, translation settings
 * and the account session through a StorageHost started for each test. Beside round trips, it
 * covers enums stored by name and read back with fallbacks, and secrets kept protected in the
 * table while reading back plain. It also covers rows left by an older schema or build, which must
 * still read or be upgraded. Raw SQL through host.SqlAsync both inspects the stored form and
 * plants values that the repositories would not write themselves.
 */
using GalteNo.Domain.Account;
using GalteNo.Domain.Notifications;
using GalteNo.Domain.Settings;
using GalteNo.Domain.Translation;
using GalteNo.Storage;
using GalteNo.Storage.DependencyInjection;

namespace GalteNo.Tests.Storage;

[Collection(StorageCollection.Name)]
public sealed class SettingsStoreTests
{
    private static readonly DateTime Start = new(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Fills every enum-typed field plus the action argument, so both the stored names and the
    /// fallbacks can be checked.
    /// </summary>
    private static AppNotification Notification(DateTime createdAtUtc) => new(
        Guid.NewGuid(), createdAtUtc, NotificationCategory.Install, NotificationSeverity.Warning,
        "Title", "Message", "Details", "Game", 5, NotificationTarget.Updates,
        Action: NotificationAction.RetryInstall, ActionArg: "op");

    [Fact]
    public async Task Notification_enums_are_stored_by_name_and_an_update_keeps_category_and_target()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<INotificationRepository>();
        var notification = Notification(Start);
        await repo.AddAsync(notification);
        Assert.Equal("Install|Warning|Updates|RetryInstall",
            await host.SqlAsync("SELECT Category || '|' || Severity || '|' || Target || '|' || Action FROM Notifications"));

        // The update also tries to change Category and Target, but the expected record keeps the
        // old ones, so only the title and the read flag change.
        await repo.UpdateAsync(notification with { Category = NotificationCategory.Game, Target = NotificationTarget.None, Title = "New", IsRead = true });

        Assert.Equal(notification with { Title = "New", IsRead = true }, Assert.Single(await repo.GetAllAsync()));
    }

    [Fact]
    public async Task Notification_with_unknown_stored_names_reads_with_the_fallback_members()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<INotificationRepository>();
        await repo.AddAsync(Notification(Start));
        // Each planted name is one its enum lacks, so every field must take its fallback member.
        await host.SqlAsync("UPDATE Notifications SET Category = $category, Severity = $severity, Target = $target, Action = $action",
            ("$category", "Info"), ("$severity", "Information"), ("$target", "Library"), ("$action", "Play"));

        var read = Assert.Single(await repo.GetAllAsync());
        // The fallback differs per enum: System for category, Info for severity, and None for
        // target and action.
        Assert.Equal((NotificationCategory.System, NotificationSeverity.Info, NotificationTarget.None, NotificationAction.None),
            (read.Category, read.Severity, read.Target, read.Action));
    }

    [Fact]
    public async Task Notification_prune_drops_those_before_the_cutoff_then_keeps_the_newest()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<INotificationRepository>();
        // Four notifications, one a day from Start onward, with ids in creation order.
        var all = Enumerable.Range(0, 4).Select(d => Notification(Start.AddDays(d))).ToList();
        foreach (var notification in all)
        {
            await repo.AddAsync(notification);
        }

        // Worked through: the notification at Start lies before the cutoff of Start plus one day
        // and goes; of the three left, keep: 2 holds days 3 and 2, returned newest first.
        await repo.PruneAsync(Start.AddDays(1), keep: 2);

        Assert.Equal([all[3].Id, all[2].Id], (await repo.GetAllAsync()).Select(n => n.Id));
    }

    [Fact]
    public async Task Key_value_overwrites_by_key_and_app_settings_round_trip()
    {
        await using var host = await StorageHost.StartAsync();
        var values = host.Get<IKeyValueRepository>();
        await values.SetAsync("a", "1");
        await values.SetAsync("a", "2");
        // The second SetAsync replaces the value, and an absent key reads as null.
        Assert.Equal(("2", null), (await values.GetAsync("a"), await values.GetAsync("b")));

        var settings = host.Get<ISettingsRepository>();
        // With nothing saved, the read yields AppSettings.Default.
        Assert.Equal(AppSettings.Default, await settings.GetAsync());
        var saved = new AppSettings("/downloads", 5, 100, "/games", true, true, false);
        await settings.SaveAsync(saved);
        Assert.Equal(saved, await settings.GetAsync());
    }

    [Fact]
    public async Task Translation_settings_round_trip_with_key_and_provider_profiles_protected()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<ITranslationSettingsRepository>();
        // Before any save the repository returns the Default instance itself, not an equal copy.
        Assert.Same(TranslationSettings.Default, await repo.GetAsync());

        var gemini = new TranslationProviderProfile("gem-key", "gemini-model", "https://example.invalid", 1.5);
        var settings = TranslationSettings.Default with
        {
            Provider = TranslationProviderKind.OpenAi,
            ApiKey = "sk-secret",
            TextColorArgb = 0xFF112233,
            Providers = new ProviderProfiles().With(TranslationProviderKind.Gemini, gemini),
            FontScale = 1.25,
            HotkeySound = false,
        };
        await repo.SaveAsync(settings);

        var read = await repo.GetAsync();
        // Providers is blanked on both sides and checked through Get instead.
        Assert.Equal(settings with { Providers = null }, read with { Providers = null });
        Assert.Equal(gemini, read.Providers!.Get(TranslationProviderKind.Gemini));
        // Joins both columns, so one query shows that neither secret appears in plain text.
        var stored = (string?)await host.SqlAsync("SELECT ApiKey || ProviderProfilesProtected FROM TranslationSettings");
        Assert.DoesNotContain("sk-secret", stored);
        Assert.DoesNotContain("gem-key", stored);
    }

    [Fact]
    public async Task Translation_settings_saved_before_the_later_columns_read_them_as_defaults()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<ITranslationSettingsRepository>();
        await repo.SaveAsync(TranslationSettings.Default with
        {
            FontScale = 2, HotkeySound = false, TranslatorEnabled = false, ShareTranslations = false, AutoPrepareAtmosphere = false,
        });
        // Nulls in the later columns mimic a row saved before they existed; each must read as its
        // default, which the non-default values saved above make visible.
        await host.SqlAsync("UPDATE TranslationSettings SET FontScale = $none, HotkeySound = $none, TranslatorEnabled = $none, ShareTranslations = $none, AutoPrepareAtmosphere = $none",
            ("$none", DBNull.Value));

        Assert.Equal(TranslationSettings.Default, await repo.GetAsync());
    }

    [Fact]
    public async Task Plain_api_key_left_by_an_older_build_is_protected_on_the_next_start()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<ITranslationSettingsRepository>();
        await repo.SaveAsync(TranslationSettings.Default with { ApiKey = "sk-plain" });
        // Overwrites the protected key with the plain text, as an older build would have left it.
        await host.SqlAsync("UPDATE TranslationSettings SET ApiKey = $key", ("$key", "sk-plain"));

        // Running the migration again protects the plain key in place, while the repository still
        // reads it back plain.
        await host.Services.MigrateStorageAsync();

        Assert.Equal("sk-plain", (await repo.GetAsync()).ApiKey);
        Assert.NotEqual("sk-plain", await host.SqlAsync("SELECT ApiKey FROM TranslationSettings"));
    }

    [Fact]
    public async Task Account_session_round_trips_and_an_unprotected_token_reads_as_signed_out()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<IAccountSessionRepository>();
        var session = new AccountSession("token-1", 42, "09120000000", Start);
        await repo.SaveAsync(session);
        Assert.Equal(session, await repo.GetAsync());

        // A token stored unprotected cannot be read back, so the session reads as null, meaning
        // signed out.
        await host.SqlAsync("UPDATE AccountSession SET ProtectedToken = $token", ("$token", "token-1"));
        Assert.Null(await repo.GetAsync());

        // Clearing removes the row itself, not just its values.
        await repo.ClearAsync();
        Assert.Equal(0L, await host.SqlAsync("SELECT COUNT(*) FROM AccountSession"));
    }
}
