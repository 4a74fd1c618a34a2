/*
 * The download and install settings row: concurrent downloads, speed limit in Kbps, download and
 * optional install folders, archive deletion, and the translation and auto-install switches.
 */
namespace GalteNo.Storage.Entities;

internal sealed class SettingsEntity
{
    public int Id { get; set; }
    public int ConcurrentDownloads { get; set; }
    public int SpeedLimitKbps { get; set; }
    public string DownloadFolder { get; set; } = string.Empty;
    public string? InstallFolder { get; set; }
    public bool DeleteArchivesAfterExtraction { get; set; }
    public bool TranslationFeatureEnabled { get; set; }
    public bool AutoInstallEnabled { get; set; }
}
