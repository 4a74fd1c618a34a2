namespace GalteNo.Domain.Settings;

/// <summary>Client runtime settings.</summary>
public sealed record AppSettings(
    string DownloadFolder,
    int ConcurrentDownloads,
    int SpeedLimitKbps,
    string? InstallFolder = null,
    bool DeleteArchivesAfterExtraction = false,
    bool TranslationFeatureEnabled = false,
    bool AutoInstallEnabled = true)
{
    /// <summary>New installs download straight into the shared layout; existing settings keep
    /// whatever folder they saved. The per-user folder the client used to default to is the only
    /// value treated as untouched from here, via <see cref="LorvedexAppsLayout.IsLegacyDefault"/>.</summary>
    public static string DefaultDownloadFolder => LorvedexAppsLayout.DownloadsFolder;

    /// <summary>
    /// Three parallel downloads and a speed limit of 0; installs go to the shared Common folder.
    /// </summary>
    public static AppSettings Default => new(
        DefaultDownloadFolder, ConcurrentDownloads: 3, SpeedLimitKbps: 0,
        InstallFolder: LorvedexAppsLayout.CommonFolder,
        DeleteArchivesAfterExtraction: false,
        TranslationFeatureEnabled: false,
        AutoInstallEnabled: true);
}

/// <summary>Window and throttle rules for the download queue.</summary>
public sealed record DownloadAutomation
{
    public bool ScheduleEnabled { get; init; }

    /// <summary>
    /// Minutes past midnight: 60 is 01:00 and 420 is 07:00.
    /// </summary>
    public int WindowStartMinutes { get; init; } = 60;

    public int WindowEndMinutes { get; init; } = 420;

    public bool ThrottleDuringGameEnabled { get; init; }

    public int ThrottleKbps { get; init; } = 512;

    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
        { WriteIndented = false };

    /// <summary>
    /// One shared instance; the with-expression in Parse copies it rather than changing it.
    /// </summary>
    public static DownloadAutomation Default { get; } = new();

    /// <summary>Fail-closed read of the persisted blob: unset, malformed, or shape-wrong input
    /// yields the stock settings, and minutes outside a 24h day or a throttle outside its range
    /// are replaced field by field.</summary>
    public static DownloadAutomation Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Default;
        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<DownloadAutomation>(json, Options);
            if (parsed == null)
                return Default;
            // Only the window minutes and the throttle are range-checked; ScheduleEnabled and
            // ThrottleDuringGameEnabled pass through as read.
            return parsed with
            {
                WindowStartMinutes = InDay(parsed.WindowStartMinutes, Default.WindowStartMinutes),
                WindowEndMinutes = InDay(parsed.WindowEndMinutes, Default.WindowEndMinutes),
                ThrottleKbps = parsed.ThrottleKbps is >= 16 and <= 1_000_000 ? parsed.ThrottleKbps : Default.ThrottleKbps,
            };
        }
        catch (System.Text.Json.JsonException)
        {
            return Default;
        }
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Options);

    /// <summary>A time-of-day is an int inside 0..1439; anything else is replaced by the default.</summary>
    private static int InDay(int minutes, int fallback)
        => minutes is >= 0 and < 1440 ? minutes : fallback;
}

/// <summary>
/// Additional library folders, as a persisted value. A corrupt value fails closed to
/// <see cref="Empty"/> rather than surfacing as an error.
/// </summary>
public sealed record LibraryFolders
{
    public System.Collections.Generic.IReadOnlyList<string> Extra { get; init; } = System.Array.Empty<string>();

    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
        { WriteIndented = false };

    public static LibraryFolders Empty { get; } = new();

    /// <summary>Fail-closed read of the persisted blob: unset, malformed, or shape-wrong input
    /// yields <see cref="Empty"/>, and entries that are blank or repeat (case-insensitively) are
    /// dropped.</summary>
    public static LibraryFolders Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Empty;
        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<LibraryFolders>(json, Options);
            // A JSON null or an explicit "Extra": null both land here and give Empty.
            return parsed?.Extra == null
                ? Empty
                : new LibraryFolders
                {
                    Extra = parsed.Extra
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Select(p => p.Trim())
                        .Distinct(System.StringComparer.OrdinalIgnoreCase)
                        .ToList()
                };
        }
        catch (System.Text.Json.JsonException)
        {
            return Empty;
        }
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Options);
}
