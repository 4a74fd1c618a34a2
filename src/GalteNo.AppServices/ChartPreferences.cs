/*
 * Holds the chart controls' choices in memory as Current and persists them as JSON under a single
 * store key. LoadAsync replaces Current only when a stored value exists. SaveAsync updates Current
 * before writing. Listed read and write failures are logged as warnings and swallowed, so Current
 * keeps its defaults or the value just set.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>The chart controls' remembered choices: the visual and each view's range.</summary>
public sealed record ChartPrefs(string Mode = "Line", string DashboardRange = "Week", string GameRange = "Month");

/// <inheritdoc cref="IChartPreferences"/>
internal sealed class ChartPreferencesService : IChartPreferences
{
    private const string Key = "charts.preferences";

    private readonly IKeyValueRepository _store;
    private readonly ILogger<ChartPreferencesService> _logger;

    /// <summary>Builds the service over the key/value store.</summary>
    public ChartPreferencesService(IKeyValueRepository store, ILogger<ChartPreferencesService> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <inheritdoc />
    public ChartPrefs Current { get; private set; } = new();

    /// <inheritdoc />
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            string? json = await _store.GetAsync(Key, cancellationToken).ConfigureAwait(false);
            // A missing or blank value leaves Current as it was, the record's defaults on first
            // load.
            if (!string.IsNullOrWhiteSpace(json))
            {
                // A stored JSON null deserializes to null, which falls back to defaults.
                Current = JsonSerializer.Deserialize<ChartPrefs>(json) ?? new ChartPrefs();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or DbUpdateException)
        {
            // Other exception types propagate.
            _logger.LogWarning(ex, "Could not read the chart preferences");
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(ChartPrefs prefs, CancellationToken cancellationToken = default)
    {
        // Set first, so the in-memory choice holds even when the write below fails.
        Current = prefs;
        try
        {
            await _store.SetAsync(Key, JsonSerializer.Serialize(prefs), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            _logger.LogWarning(ex, "Could not save the chart preferences");
        }
    }
}
