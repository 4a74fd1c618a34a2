/*
 * Saves a publisher id by writing it as indented JSON, in appsettings shape, to the per-user
 * override file and creating the file's folder first.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using GalteNo.Common.Configuration;

namespace GalteNo.Infrastructure.PublisherConfig;

internal sealed class PublisherConfigStore : IPublisherConfigStore
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public async Task SavePublisherIdAsync(int publisherId, CancellationToken cancellationToken = default)
    {
        var path = PublisherConfigPaths.OverrideFilePath;
        // The first save would fail without an existing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Serializes as {"Lorvedex":{"PublisherId":N}}, the section that LorvedexOptions binds to.
        var payload = new { Lorvedex = new { PublisherId = publisherId } };
        var json = JsonSerializer.Serialize(payload, WriteOptions);
        // Overwrites any earlier file.
        await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
    }
}
