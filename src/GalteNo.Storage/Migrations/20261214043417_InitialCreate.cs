/*
 * Builds the whole local SQLite schema in one step: Up creates nineteen tables with their primary
 * keys and then eight indexes, and Down drops the same nineteen tables. No table declares a
 * foreign key, so rows in different tables are linked only by shared values such as ContentId, and
 * the database never stops an orphan row. Column types follow SQLite storage classes: DateTime and
 * Guid values are stored as TEXT, bool and integer values as INTEGER, and double as REAL. Entity
 * Framework Core runs Up when this step is applied and Down when it is rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalteNo.Storage.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Session table where every column is required, so a row can only exist with a user
            // id, mobile, token text in ProtectedToken, expiry time and save time all filled.
            migrationBuilder.CreateTable(
                name: "AccountSession",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    Mobile = table.Column<string>(type: "TEXT", nullable: false),
                    ProtectedToken = table.Column<string>(type: "TEXT", nullable: false),
                    ExpiresAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SavedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an autoincrementing integer key, so SQLite assigns it when a row is
                    // inserted without one; nothing in the schema limits the table to a single
                    // row.
                    table.PrimaryKey("PK_AccountSession", x => x.Id);
                });

            // Application-wide state in one wide row: first-run flag, last content sync time, My
            // Games filter, sort, view and state JSON, library folders and download automation
            // JSON, theme, sidebar, tray, start page, big-picture options and the last profile
            // shown. IsFirstRunCompleted is the only required column besides the key, so every
            // other setting reads as null until it is set.
            migrationBuilder.CreateTable(
                name: "AppConfig",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    IsFirstRunCompleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastContentSyncAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MyGamesFilter = table.Column<string>(type: "TEXT", nullable: true),
                    MyGamesSort = table.Column<string>(type: "TEXT", nullable: true),
                    MyGamesView = table.Column<string>(type: "TEXT", nullable: true),
                    LibraryFoldersJson = table.Column<string>(type: "TEXT", nullable: true),
                    DownloadAutomationJson = table.Column<string>(type: "TEXT", nullable: true),
                    MyGamesStateJson = table.Column<string>(type: "TEXT", nullable: true),
                    NextExternalContentId = table.Column<int>(type: "INTEGER", nullable: true),
                    ThemeMode = table.Column<string>(type: "TEXT", nullable: true),
                    SidebarPinned = table.Column<bool>(type: "INTEGER", nullable: true),
                    SidebarCollapsed = table.Column<bool>(type: "INTEGER", nullable: true),
                    CloseToTray = table.Column<bool>(type: "INTEGER", nullable: true),
                    StartPage = table.Column<string>(type: "TEXT", nullable: true),
                    BigPictureStart = table.Column<string>(type: "TEXT", nullable: true),
                    BigPictureSounds = table.Column<bool>(type: "INTEGER", nullable: true),
                    BigPictureWasActive = table.Column<bool>(type: "INTEGER", nullable: true),
                    LastProfileName = table.Column<string>(type: "TEXT", nullable: true),
                    LastProfileAvatarUrl = table.Column<string>(type: "TEXT", nullable: true),
                    LastProfileUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The JSON columns are plain TEXT, so the database does not check that their
                    // contents parse.
                    table.PrimaryKey("PK_AppConfig", x => x.Id);
                });

            // Shared translation cache whose columns match CachedTranslationEntity one for one:
            // one translated line per game, language pair and text hash, with source text,
            // translation, origin code, timestamps, an optional provider id, a use count and an
            // optional sync time.
            migrationBuilder.CreateTable(
                name: "CachedTranslations",
                columns: table => new
                {
                    ContentId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceLanguage = table.Column<string>(type: "TEXT", nullable: false),
                    TargetLanguage = table.Column<string>(type: "TEXT", nullable: false),
                    TextHash = table.Column<string>(type: "TEXT", nullable: false),
                    SourceText = table.Column<string>(type: "TEXT", nullable: false),
                    Translation = table.Column<string>(type: "TEXT", nullable: false),
                    Origin = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ProviderId = table.Column<string>(type: "TEXT", nullable: true),
                    UsageCount = table.Column<int>(type: "INTEGER", nullable: false),
                    SyncedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Composite key of four columns, so a hash appears once per game and language
                    // pair and a second row with all four equal is rejected; a writer must update
                    // the existing row instead. Example: game 7 with hash H from language A to B
                    // can exist once, while game 8 with the same H and pair is a separate row.
                    table.PrimaryKey("PK_CachedTranslations", x => new { x.ContentId, x.SourceLanguage, x.TargetLanguage, x.TextHash });
                });

            // Cached catalog summaries: a required title, an optional PersianTitle, the summary as
            // JSON text and the time it was cached.
            migrationBuilder.CreateTable(
                name: "ContentCache",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    PersianTitle = table.Column<string>(type: "TEXT", nullable: true),
                    SummaryJson = table.Column<string>(type: "TEXT", nullable: false),
                    CachedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the table's own autoincrement key and no ContentId column exists here,
                    // so Id is the only handle on a cached summary.
                    table.PrimaryKey("PK_ContentCache", x => x.Id);
                });

            // Cached detail data as one JSON document per row plus a cache time; Id is its only
            // identifying column.
            migrationBuilder.CreateTable(
                name: "ContentDetailCache",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DetailJson = table.Column<string>(type: "TEXT", nullable: false),
                    CachedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Both cache tables key on Id and share no constraint, so a detail row can
                    // exist without a matching summary row and the reverse.
                    table.PrimaryKey("PK_ContentDetailCache", x => x.Id);
                });

            // Download queue: one row per file part keyed by a Guid, with the game id and titles,
            // part index and title, source URL, destination folder and file name, Status as text,
            // byte counts, an optional Aria2Gid, retry count, install source, an optional
            // auto-install override and a hidden flag. TotalBytes and CompletedBytes are 64-bit,
            // so parts larger than 2 GB fit.
            migrationBuilder.CreateTable(
                name: "DownloadTasks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ContentTitle = table.Column<string>(type: "TEXT", nullable: false),
                    BoxTitle = table.Column<string>(type: "TEXT", nullable: false),
                    CoverImageUrl = table.Column<string>(type: "TEXT", nullable: true),
                    PartIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    PartTitle = table.Column<string>(type: "TEXT", nullable: false),
                    Url = table.Column<string>(type: "TEXT", nullable: false),
                    DestinationDirectory = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    TotalBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    CompletedBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    Aria2Gid = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    InstallSource = table.Column<string>(type: "TEXT", nullable: false),
                    AutoInstallOverride = table.Column<bool>(type: "INTEGER", nullable: true),
                    HiddenFromList = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key has no autoincrement, so its value comes from the application
                    // before insert rather than from SQLite.
                    table.PrimaryKey("PK_DownloadTasks", x => x.Id);
                });

            // Favorites: one row per game keyed by ContentId, holding only the time it was added;
            // removing a favorite means deleting that row.
            migrationBuilder.CreateTable(
                name: "Favorites",
                columns: table => new
                {
                    ContentId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AddedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // ContentId is the whole key, so marking the same game as a favorite twice
                    // fails instead of creating a duplicate.
                    table.PrimaryKey("PK_Favorites", x => x.ContentId);
                });

            // Per-game glossary whose columns match GameGlossaryEntryEntity: term, its folded
            // TermKey, translation, a kind code, a user-edited flag, a use count, an update time
            // and a nullable Reviewed flag.
            migrationBuilder.CreateTable(
                name: "GameGlossaryEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ContentId = table.Column<int>(type: "INTEGER", nullable: false),
                    TermKey = table.Column<string>(type: "TEXT", nullable: false),
                    Term = table.Column<string>(type: "TEXT", nullable: false),
                    Translation = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    UserEdited = table.Column<bool>(type: "INTEGER", nullable: false),
                    Uses = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reviewed = table.Column<bool>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Id is a surrogate key; uniqueness of a term within a game comes from the
                    // unique ContentId and TermKey index created below, not from this key.
                    table.PrimaryKey("PK_GameGlossaryEntries", x => x.Id);
                });

            // Per-game translation setup keyed by ContentId: enabled flag, language pair, required
            // OCR areas JSON, an optional capture region as four doubles, capture and area-profile
            // JSON, a provider override, and atmosphere description, brief, auto flag and update
            // time.
            migrationBuilder.CreateTable(
                name: "GameTranslationProfiles",
                columns: table => new
                {
                    ContentId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SourceLanguage = table.Column<string>(type: "TEXT", nullable: false),
                    TargetLanguage = table.Column<string>(type: "TEXT", nullable: false),
                    OcrAreasJson = table.Column<string>(type: "TEXT", nullable: false),
                    LastConfiguredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CaptureRegionLeft = table.Column<double>(type: "REAL", nullable: true),
                    CaptureRegionTop = table.Column<double>(type: "REAL", nullable: true),
                    CaptureRegionWidth = table.Column<double>(type: "REAL", nullable: true),
                    CaptureRegionHeight = table.Column<double>(type: "REAL", nullable: true),
                    CaptureAreasJson = table.Column<string>(type: "TEXT", nullable: true),
                    AreaProfilesJson = table.Column<string>(type: "TEXT", nullable: true),
                    ProviderOverride = table.Column<int>(type: "INTEGER", nullable: true),
                    AtmosphereDescription = table.Column<string>(type: "TEXT", nullable: true),
                    AtmosphereBrief = table.Column<string>(type: "TEXT", nullable: true),
                    AtmosphereAuto = table.Column<bool>(type: "INTEGER", nullable: true),
                    AtmosphereUpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Keying by ContentId gives at most one profile per game; the four
                    // CaptureRegion columns are nullable one by one, so a reader has to handle a
                    // row where only some of them are set.
                    table.PrimaryKey("PK_GameTranslationProfiles", x => x.ContentId);
                });

            // Imported fonts matching ImportedFontEntity: a text Id, display and family names,
            // file name, size as a 64-bit integer, import time and a HasPersianGlyphs flag.
            migrationBuilder.CreateTable(
                name: "ImportedFonts",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    FamilyName = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    ImportedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    HasPersianGlyphs = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the text Id with no autoincrement, so each font is given its id
                    // before insertion, and a second row with the same id is rejected.
                    table.PrimaryKey("PK_ImportedFonts", x => x.Id);
                });

            // Install jobs keyed by Guid: game id and box title, State as text, optional
            // extraction folder, mounted ISO drive letter and path, the required SourceTaskIdsJson
            // text, optional installer path, framework type and exit code, optional error code and
            // message, and create and update times.
            migrationBuilder.CreateTable(
                name: "InstallationOperations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContentId = table.Column<int>(type: "INTEGER", nullable: false),
                    ContentTitle = table.Column<string>(type: "TEXT", nullable: false),
                    BoxTitle = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<string>(type: "TEXT", nullable: false),
                    ExtractedDirectory = table.Column<string>(type: "TEXT", nullable: true),
                    MountedIsoDriveLetter = table.Column<string>(type: "TEXT", nullable: true),
                    MountedIsoPath = table.Column<string>(type: "TEXT", nullable: true),
                    SourceTaskIdsJson = table.Column<string>(type: "TEXT", nullable: false),
                    InstallerPath = table.Column<string>(type: "TEXT", nullable: true),
                    InstallerFrameworkType = table.Column<string>(type: "TEXT", nullable: true),
                    InstallerExitCode = table.Column<int>(type: "INTEGER", nullable: true),
                    ErrorCode = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Besides this key, the unique ContentId and BoxTitle index below allows only
                    // one operation row per game and box, so a second install of the same box has
                    // to reuse or remove the old row.
                    table.PrimaryKey("PK_InstallationOperations", x => x.Id);
                });

            // Installed games keyed by ContentId: required install and executable paths, optional
            // working directory, version, last-played time and external cover path, plus the
            // source box title, install time and an IsExternal flag.
            migrationBuilder.CreateTable(
                name: "InstalledGames",
                columns: table => new
                {
                    ContentId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ContentTitle = table.Column<string>(type: "TEXT", nullable: false),
                    InstallPath = table.Column<string>(type: "TEXT", nullable: false),
                    ExecutablePath = table.Column<string>(type: "TEXT", nullable: false),
                    WorkingDirectory = table.Column<string>(type: "TEXT", nullable: true),
                    InstalledVersion = table.Column<string>(type: "TEXT", nullable: true),
                    SourceBoxTitle = table.Column<string>(type: "TEXT", nullable: false),
                    InstalledAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastPlayedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsExternal = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExternalCoverPath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // One row per ContentId, so a game can be recorded as installed in only one
                    // place at a time.
                    table.PrimaryKey("PK_InstalledGames", x => x.ContentId);
                });

            // Generic string settings matching KeyValueEntity; both Key and Value are required
            // text, so an empty Value is stored but null is not.
            migrationBuilder.CreateTable(
                name: "KeyValues",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Key is the primary key, so each name holds exactly one value and writing an
                    // existing key must update the row.
                    table.PrimaryKey("PK_KeyValues", x => x.Key);
                });

            // Notifications: Category, Severity, Target and Action are required text, while
            // details, the linked game's title and id, the action argument and an external id may
            // be null.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    Severity = table.Column<string>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    Details = table.Column<string>(type: "TEXT", nullable: true),
                    ContentTitle = table.Column<string>(type: "TEXT", nullable: true),
                    ContentId = table.Column<int>(type: "INTEGER", nullable: true),
                    Target = table.Column<string>(type: "TEXT", nullable: false),
                    IsRead = table.Column<bool>(type: "INTEGER", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    ActionArg = table.Column<string>(type: "TEXT", nullable: true),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid key carries no time order; ordering by age goes through
                    // CreatedAtUtc, which gets its own index below.
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            // Play history: one row per session keyed by Guid, with game id, launch source, start,
            // optional end, last-seen time, an optional end reason, and process id with process
            // start time. DurationSeconds is a 32-bit integer, so its top value of 2,147,483,647
            // seconds is about 68 years.
            migrationBuilder.CreateTable(
                name: "PlaySessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContentId = table.Column<int>(type: "INTEGER", nullable: false),
                    LaunchSource = table.Column<string>(type: "TEXT", nullable: false),
                    StartedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSeenAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DurationSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    EndReason = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProcessStartTimeUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // ProcessStartTimeUtc sits beside ProcessId because Windows reuses process
                    // ids, so the pair, not the id alone, tells one process run from another.
                    table.PrimaryKey("PK_PlaySessions", x => x.Id);
                });

            // Monthly usage counters per provider: request count as a 32-bit integer, token and
            // character counts as 64-bit integers, and Month as text.
            migrationBuilder.CreateTable(
                name: "ProviderUsages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProviderId = table.Column<string>(type: "TEXT", nullable: false),
                    Month = table.Column<string>(type: "TEXT", nullable: false),
                    Requests = table.Column<int>(type: "INTEGER", nullable: false),
                    Tokens = table.Column<long>(type: "INTEGER", nullable: false),
                    Characters = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id is only a surrogate; the unique ProviderId and Month index below keeps
                    // one counter row per provider per month, so adding usage means updating that
                    // row rather than inserting another.
                    table.PrimaryKey("PK_ProviderUsages", x => x.Id);
                });

            // Download and install settings: concurrent download count, speed limit in Kbps,
            // required download folder, optional install folder, and flags for deleting archives
            // after extraction, the translation feature and auto-install.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ConcurrentDownloads = table.Column<int>(type: "INTEGER", nullable: false),
                    SpeedLimitKbps = table.Column<int>(type: "INTEGER", nullable: false),
                    DownloadFolder = table.Column<string>(type: "TEXT", nullable: false),
                    InstallFolder = table.Column<string>(type: "TEXT", nullable: true),
                    DeleteArchivesAfterExtraction = table.Column<bool>(type: "INTEGER", nullable: false),
                    TranslationFeatureEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AutoInstallEnabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Every column except InstallFolder is required, so a row is written with all
                    // other settings filled.
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // Catalog sync progress: Phase as text, the current page, an optional total page
            // count, times of the last full and incremental syncs, the last published-at value,
            // and a required SyncVersion number.
            migrationBuilder.CreateTable(
                name: "SyncState",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Phase = table.Column<string>(type: "TEXT", nullable: false),
                    CurrentPage = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalPages = table.Column<int>(type: "INTEGER", nullable: true),
                    LastFullSyncAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastIncrementalSyncAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastContentPublishedAt = table.Column<string>(type: "TEXT", nullable: true),
                    SyncVersion = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // LastContentPublishedAt is declared as a string column, unlike the DateTime
                    // columns beside it, so whatever string is saved comes back unchanged.
                    table.PrimaryKey("PK_SyncState", x => x.Id);
                });

            // Translation overlay and OCR settings in one wide row: provider and speed codes,
            // minimum interval, font id, weight, size and optional scale, text and background
            // colors, capture mode, confidence, coverage and similarity thresholds as doubles, OCR
            // engine and thread count, style and alignment, provider model and base URL, hotkeys
            // and several optional flags.
            migrationBuilder.CreateTable(
                name: "TranslationSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Provider = table.Column<int>(type: "INTEGER", nullable: false),
                    ApiKey = table.Column<string>(type: "TEXT", nullable: true),
                    SpeedPreset = table.Column<int>(type: "INTEGER", nullable: false),
                    MinIntervalMs = table.Column<int>(type: "INTEGER", nullable: false),
                    FontFamilyId = table.Column<string>(type: "TEXT", nullable: false),
                    FontWeight = table.Column<int>(type: "INTEGER", nullable: false),
                    FontSizePx = table.Column<double>(type: "REAL", nullable: false),
                    TextColorArgb = table.Column<int>(type: "INTEGER", nullable: false),
                    BackgroundColorArgb = table.Column<int>(type: "INTEGER", nullable: false),
                    CaptureAreaMode = table.Column<int>(type: "INTEGER", nullable: false),
                    MinConfidence = table.Column<double>(type: "REAL", nullable: false),
                    KeepConfidence = table.Column<double>(type: "REAL", nullable: false),
                    WordMinConfidence = table.Column<double>(type: "REAL", nullable: false),
                    MinWordCoverage = table.Column<double>(type: "REAL", nullable: false),
                    SameTextSimilarity = table.Column<double>(type: "REAL", nullable: false),
                    OcrEngine = table.Column<int>(type: "INTEGER", nullable: false),
                    OcrThreads = table.Column<int>(type: "INTEGER", nullable: false),
                    AutoTextStyle = table.Column<bool>(type: "INTEGER", nullable: false),
                    TextAlignment = table.Column<int>(type: "INTEGER", nullable: false),
                    ProviderModel = table.Column<string>(type: "TEXT", nullable: true),
                    ProviderBaseUrl = table.Column<string>(type: "TEXT", nullable: true),
                    AutoBorderless = table.Column<bool>(type: "INTEGER", nullable: false),
                    Hotkeys = table.Column<string>(type: "TEXT", nullable: true),
                    ProviderProfilesProtected = table.Column<string>(type: "TEXT", nullable: true),
                    FontScale = table.Column<double>(type: "REAL", nullable: true),
                    HotkeySound = table.Column<bool>(type: "INTEGER", nullable: true),
                    TranslatorEnabled = table.Column<bool>(type: "INTEGER", nullable: true),
                    ShareTranslations = table.Column<bool>(type: "INTEGER", nullable: true),
                    AutoPrepareAtmosphere = table.Column<bool>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The colors are 32-bit signed INTEGER ARGB values, so any color with alpha
                    // above 0x7F is stored as a negative number; opaque white 0xFFFFFFFF reads
                    // back as -1.
                    table.PrimaryKey("PK_TranslationSettings", x => x.Id);
                });

            // Index on ContentId then UsageCount, so the rows of one game can be found and ranked
            // by use count without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_CachedTranslations_ContentId_UsageCount",
                table: "CachedTranslations",
                columns: new[] { "ContentId", "UsageCount" });

            // Index on the nullable SyncedAtUtc, so rows can be selected by that value, including
            // those where it is null, without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_CachedTranslations_SyncedAtUtc",
                table: "CachedTranslations",
                column: "SyncedAtUtc");

            // Unique, so one game cannot hold two entries with the same TermKey; since TermKey is
            // the folded form of Term, two spellings that fold to the same key collide and the
            // second insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_GameGlossaryEntries_ContentId_TermKey",
                table: "GameGlossaryEntries",
                columns: new[] { "ContentId", "TermKey" },
                unique: true);

            // Unique over ContentId and BoxTitle: at most one operation per game and box title,
            // while the same box for another game, or another box for the same game, is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_InstallationOperations_ContentId_BoxTitle",
                table: "InstallationOperations",
                columns: new[] { "ContentId", "BoxTitle" },
                unique: true);

            // Plain index on CreatedAtUtc, letting notifications be read in time order or selected
            // by age without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_Notifications_CreatedAtUtc",
                table: "Notifications",
                column: "CreatedAtUtc");

            // Index on ContentId so the sessions of one game can be fetched, for example to sum
            // its DurationSeconds, without scanning every session.
            migrationBuilder.CreateIndex(
                name: "IX_PlaySessions_ContentId",
                table: "PlaySessions",
                column: "ContentId");

            // Index on StartedAtUtc, so sessions inside a time window can be selected by range.
            migrationBuilder.CreateIndex(
                name: "IX_PlaySessions_StartedAtUtc",
                table: "PlaySessions",
                column: "StartedAtUtc");

            // Unique over ProviderId and Month, making each provider's monthly counter a single
            // row; inserting a duplicate pair fails, so writers must update the existing row.
            migrationBuilder.CreateIndex(
                name: "IX_ProviderUsages_ProviderId_Month",
                table: "ProviderUsages",
                columns: new[] { "ProviderId", "Month" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes every table Up created, in the same order; with no foreign keys between
            // them any order works, and SQLite drops each table's indexes with it, so no DropIndex
            // calls are needed. All data stored in these tables is lost.
            migrationBuilder.DropTable(
                name: "AccountSession");

            migrationBuilder.DropTable(
                name: "AppConfig");

            // Dropping CachedTranslations deletes any rows not yet moved into the per-game cache
            // files.
            migrationBuilder.DropTable(
                name: "CachedTranslations");

            migrationBuilder.DropTable(
                name: "ContentCache");

            migrationBuilder.DropTable(
                name: "ContentDetailCache");

            migrationBuilder.DropTable(
                name: "DownloadTasks");

            migrationBuilder.DropTable(
                name: "Favorites");

            // The unique ContentId and TermKey index disappears together with this table.
            migrationBuilder.DropTable(
                name: "GameGlossaryEntries");

            migrationBuilder.DropTable(
                name: "GameTranslationProfiles");

            migrationBuilder.DropTable(
                name: "ImportedFonts");

            migrationBuilder.DropTable(
                name: "InstallationOperations");

            migrationBuilder.DropTable(
                name: "InstalledGames");

            // Every string setting stored under any key is removed here.
            migrationBuilder.DropTable(
                name: "KeyValues");

            migrationBuilder.DropTable(
                name: "Notifications");

            // Both PlaySessions indexes go with the table, as does all recorded play time.
            migrationBuilder.DropTable(
                name: "PlaySessions");

            migrationBuilder.DropTable(
                name: "ProviderUsages");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "SyncState");

            // After this last drop none of the nineteen tables from Up remain; the migrations
            // history table is not touched by this method.
            migrationBuilder.DropTable(
                name: "TranslationSettings");
        }
    }
}
