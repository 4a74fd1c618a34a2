/*
 * Holds the notification preferences in memory and stores them as one JSON string under a single
 * key in a key-value store. LoadAsync replaces the defaults with the stored value after
 * normalizing it and raises Changed. SaveAsync updates memory and raises Changed before writing,
 * so listeners see the new value even if the write fails. Read, parse and storage failures are
 * only logged.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// Keeps the preferences in memory and writes them through to the local database, so reading them is synchronous and the shell need not await anything.
/// Best-effort: choices never decide whether the game runs.
/// </summary>
internal sealed class NotificationPreferencesService : INotificationPreferences
{
    private const string Key = "notifications.preferences";

    private readonly IKeyValueRepository _store;
    private readonly ILogger<NotificationPreferencesService> _logger;

    public NotificationPreferencesService(IKeyValueRepository store, ILogger<NotificationPreferencesService> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// These defaults stay in effect until LoadAsync finds a stored value.
    /// </summary>
    public NotificationPreferences Current { get; private set; } = new NotificationPreferences(true, true, true, true, true, 6, true, false, true, true);

    public event EventHandler? Changed;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var raw = await _store.GetAsync(Key, cancellationToken).ConfigureAwait(false);
            // Nothing stored yet: the defaults stay and no Changed event is raised.
            if (string.IsNullOrWhiteSpace(raw))
                return;
            // The JSON text "null" deserializes to null, so the defaults are used again;
            // Normalized is applied either way.
            Current = (JsonSerializer.Deserialize<NotificationPreferences>(raw) ?? new NotificationPreferences(true, true, true, true, true, 6, true, false, true, true)).Normalized();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or DbUpdateException)
        {
            _logger.LogWarning(ex, "Could not read the notification preferences");
        }
    }

    public async Task SaveAsync(NotificationPreferences preferences, CancellationToken cancellationToken = default)
    {
        Current = preferences.Normalized();
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            await _store.SetAsync(Key, JsonSerializer.Serialize(Current), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            _logger.LogWarning(ex, "Could not save the notification preferences");
        }
    }
}
