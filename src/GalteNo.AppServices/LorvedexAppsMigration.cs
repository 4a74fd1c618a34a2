/*
 * Upgrades the folder layout once, guarded by a marker key that is written only as the last step,
 * so a run that fails partway is repeated in full on the next call. The current settings supply
 * the old download and install folders, which are normalized and compared case-insensitively
 * against the new layout folders. The new layout folders are created before anything else is
 * changed. The old download folder is appended to a stored JSON list, and the old install folder
 * is appended to the library folders JSON. Listed IO, access, JSON and invalid-operation failures
 * are logged as warnings instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteNo.Domain.Settings;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// One-time folder layout upgrade: the old download folder stays known as an extra
/// downloads folder, the old install folder becomes an extra library folder when
/// installed games live in it, and the settings switch to the Lorvedex Apps layout.
/// </summary>
internal sealed class LorvedexAppsMigration : ILorvedexAppsMigration
{
    /// <summary>
    /// Only the presence of a value under this key matters; the timestamp written at the end is
    /// never read back.
    /// </summary>
    private const string DoneKey = "folders.merged.v1";

    private readonly IKeyValueRepository _store;
    private readonly ISettingsRepository _settings;
    private readonly IAppConfigRepository _config;
    private readonly IInstalledGameRepository _games;

    public LorvedexAppsMigration(
        IKeyValueRepository store,
        ISettingsRepository settings,
        IAppConfigRepository config,
        IInstalledGameRepository games)
    {
        _store = store;
        _settings = settings;
        _config = config;
        _games = games;
    }

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (await _store.GetAsync(DoneKey, cancellationToken).ConfigureAwait(false) is not null)
            {
                return;
            }

            var current = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
            var oldDownload = LibraryPathLogic.Normalize(current.DownloadFolder);
            // With no install folder of its own, games were installed under the download folder,
            // so that path is treated as the old install folder.
            var oldInstall = LibraryPathLogic.Normalize(current.InstallFolder ?? current.DownloadFolder);
            var downloads = LibraryPathLogic.Normalize(LorvedexAppsLayout.DownloadsFolder);
            var common = LibraryPathLogic.Normalize(LorvedexAppsLayout.CommonFolder);
            LorvedexAppsLayout.EnsureCreated();

            // When the old download folder already is the new downloads folder, nothing needs to
            // be remembered.
            if (!oldDownload.Equals(downloads, StringComparison.OrdinalIgnoreCase))
            {
                var folders = await ReadAsync(
                    "downloads.folders.v1",
                    cancellationToken).ConfigureAwait(false);
                // The duplicate check keeps a rerun after an earlier partial run from adding the
                // same folder twice.
                if (!folders.Any(e => e.Equals(oldDownload, StringComparison.OrdinalIgnoreCase)))
                {
                    folders.Add(oldDownload);
                    await _store.SetAsync(
                            "downloads.folders.v1",
                            JsonSerializer.Serialize(folders),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            if (!oldInstall.Equals(common, StringComparison.OrdinalIgnoreCase))
            {
                var installs = await _games.GetAllAsync(cancellationToken).ConfigureAwait(false);
                // External installs do not count; the old folder becomes a library only when at
                // least one game installed by the app sits inside it.
                if (installs.Any(g => !g.IsExternal && LibraryPathLogic.IsInside(oldInstall, g.InstallPath)))
                {
                    var json = await _config.GetLibraryFoldersJsonAsync(cancellationToken).ConfigureAwait(false);
                    var libraries = LibraryFolders.Parse(json);
                    // Stored extras are normalized only for this comparison, so a differently
                    // written form of the same path still counts as present.
                    if (!libraries.Extra.Any(e => LibraryPathLogic.Normalize(e).Equals(oldInstall, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Appending keeps the existing extra folders in their order.
                        var extra = libraries.Extra.Append(oldInstall).ToList();
                        await _config.SetLibraryFoldersJsonAsync(
                                new LibraryFolders { Extra = extra }.ToJson(),
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }

            // The settings are saved before the marker, so a failed save leaves the marker unset
            // and the whole run is tried again.
            await _settings.SaveAsync(
                    current with { DownloadFolder = downloads, InstallFolder = common },
                    cancellationToken)
                .ConfigureAwait(false);
            await _store.SetAsync(DoneKey, DateTime.UtcNow.ToString("O"), cancellationToken)
                .ConfigureAwait(false);
        }
        // Nothing of the user's is lost when a run is skipped; it is tried again on the next start.
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            System.Diagnostics.Trace.TraceWarning(
                "The LorvedexApps folder merge failed: " + e.Message);
        }
    }

    /// <summary>
    /// A missing, blank, JSON null or malformed value yields an empty list, so an unreadable list
    /// is replaced instead of stopping the migration.
    /// </summary>
    private async Task<List<string>> ReadAsync(string key, CancellationToken cancellationToken)
    {
        var json = await _store.GetAsync(key, cancellationToken).ConfigureAwait(false);
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? new List<string>()
                : JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }
}
