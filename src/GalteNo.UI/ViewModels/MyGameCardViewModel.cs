/*
 * Presents one game from the personal library as a card, wrapping a LibraryItem and its GameFacts
 * snapshot and computing most display values on each read from those two objects. Only the running
 * flag, the progress row, and the menu, selection and collection-option flags are mutable
 * observable state. Card commands forward to the owning page's commands with this card as the
 * parameter, so the page performs the actual work. The page pushes updates through ApplyProgress,
 * ClearProgress and RefreshTranslatorVisibility. The badge is fixed at construction, and
 * EffectiveBadge overlays the live running state on top of it.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.ViewModels;

public sealed partial class MyGameCardViewModel : ObservableObject
{
    /// <summary>
    /// A change to IsRunning raises notifications for every property that reads it directly,
    /// through CanPlay, or through EffectiveBadge, so the play button and the badge bindings
    /// refresh together.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PlayButtonText))] [NotifyPropertyChangedFor(nameof(CanPlay))] [NotifyPropertyChangedFor(nameof(HasTranslatedAction))] [NotifyPropertyChangedFor(nameof(EffectiveBadge))] [NotifyPropertyChangedFor(nameof(BadgeText))] [NotifyPropertyChangedFor(nameof(HasBadge))]
    [NotifyPropertyChangedFor(nameof(BadgeIsProblem))] [NotifyPropertyChangedFor(nameof(BadgeIsGood))] private bool _isRunning;
    /// <summary>
    /// These are cached so that each binding gets the same command instance on every read.
    /// </summary>
    private ICommand? _openDetails, _run, _runTranslated, _install;

    public MyGameCardViewModel(LibraryItem item, GameFacts facts, MyGamesViewModel page)
    {
        Item = item;
        Facts = facts;
        Page = page;
        Badge = MyGamesLogic.BadgeFor(facts);
        // This writes the backing field, so no change notification fires during construction.
        _isRunning = facts.IsRunning;
    }

    // Hover card info; built lazily on first access.
    private GameHoverInfo? _info;
    /// <summary>
    /// The values are captured on first access, so a later IsRunning change is not seen here. The
    /// download time is passed only when something has been downloaded, the item's release year
    /// wins over the facts' year, and the facts' install time wins over the item's. The genre
    /// loader ignores its argument.
    /// </summary>
    public GameHoverInfo Info => _info ??= new GameHoverInfo(
        new DashboardGame(ContentId, PrimaryTitle, CoverImageUrl,
            Facts.LastPlayedUtc, TimeSpan.FromSeconds(Facts.PlayedSeconds), IsInstalled, IsRunning,
            false, IsDownloaded ? Item.LastDownloadedAtUtc : null, Item.EnglishTitle, Item.PersianTitle,
            Item.ReleaseYear ?? Facts.ReleaseYear,
            Facts.InstalledAtUtc ?? Item.InstalledGame?.InstalledAtUtc),
        _ => Task.FromResult<IReadOnlyList<string>>(Facts.Genres ?? Array.Empty<string>()));

    /// <summary>
    /// These commands have no CanExecute predicate, so enabling must come from bindings such as
    /// CanPlay. They call the page command's Execute directly.
    /// </summary>
    public ICommand OpenDetailsCommand => _openDetails ??= new RelayCommand(() => Page.OpenDetailsCommand.Execute(this));
    public ICommand RunCommand => _run ??= new RelayCommand(() => Page.PlayCommand.Execute(this));
    public ICommand RunTranslatedCommand => _runTranslated ??= new RelayCommand(() => Page.PlayTranslatedCommand.Execute(this));
    public ICommand InstallCommand => _install ??= new RelayCommand(() => Page.AutoInstallCommand.Execute(this));

    /// <summary>
    /// A null Page compares as not equal to false, so the translator counts as enabled.
    /// </summary>
    public bool HasTranslatedAction => IsInstalled && CanPlay && Page?.IsTranslatorEnabled != false;

    /// <summary>
    /// This is in seconds: with 29 played seconds PlayTimeText reads as never run, and with 30 it
    /// shows a formatted duration.
    /// </summary>
    private const int PlaySessionMathMinimum = 30;

    // In-card progress row; without an explicit text it shows the download percentage.
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private bool _isProgressVisible;
    [ObservableProperty] private bool _isProgressIndeterminate;
    [ObservableProperty] private string _progressText = string.Empty;

    public void ApplyProgress(double percent, bool indeterminate, string? text)
    {
        ProgressPercent = percent;
        IsProgressIndeterminate = indeterminate;
        // With a null text and percent 42.6, this shows 43. Math.Round rounds halves to even by
        // default, so 42.5 shows 42.
        ProgressText = text ?? "دانلود " + PersianFormat.Number((int)Math.Round(percent)) + "٪";
        IsProgressVisible = true;
    }

    public void ClearProgress()
    {
        // Percent and indeterminate keep their last values until the next ApplyProgress overwrites
        // them.
        IsProgressVisible = false;
        ProgressText = string.Empty;
    }

    // Move is disabled for external games.
    public bool CanMove => Item.InstalledGame is { IsExternal: false };

    public ObservableCollection<CollectionPickViewModel> CollectionOptions { get; } = new();

    [ObservableProperty] private bool _hasCollectionOptions;

    [ObservableProperty] private bool _isMenuOpen;

    [ObservableProperty] private bool _isSelected; // multi-select highlight

    // Translate buttons are hidden while the translator is off (and on the small layout).
    public bool ShowTranslateButton => IsInstalled && Page?.IsSmallCards != true && Page?.IsTranslatorEnabled != false;

    public bool ShowTranslateMenuItem => IsInstalled && Page?.IsTranslatorEnabled != false;

    /// <summary>Called by the page when the translator toggles/saves, so binding visibilities
    /// re-evaluate.</summary>
    public void RefreshTranslatorVisibility()
    {
        // These three read Page state that this card does not observe, so their notifications must
        // be raised by hand.
        OnPropertyChanged(nameof(ShowTranslateButton));
        OnPropertyChanged(nameof(ShowTranslateMenuItem));
        OnPropertyChanged(nameof(HasTranslatedAction));
    }

    public bool IsHidden => Facts.IsHidden;
    public string HideMenuText => IsHidden ? "خروج از حالت مخفی" : "مخفی کردن بازی";
    public string FavoriteMenuText => IsFavorite ? "برداشتن از علاقه‌مندی‌ها" : "افزودن به علاقه‌مندی‌ها";

    /// <summary>
    /// An available update is surfaced only for games present on disk, either installed or
    /// downloaded.
    /// </summary>
    public bool HasUpdate => Facts.UpdateAvailable && (IsInstalled || IsDownloaded);
    /// <summary>
    /// This queries the page on every read, and nothing here raises a notification when it changes.
    /// </summary>
    public bool HasCustomCover => Page?.HasCustomCover(ContentId) ?? false;
    public LibraryItem Item { get; }
    public GameFacts Facts { get; }
    public MyGamesViewModel Page { get; }
    // The raw card badge; EffectiveBadge layers the live running state on top.
    public GameBadge Badge { get; }
    public GameBadge EffectiveBadge
    {
        get
        {
            if (IsRunning)
            {
                return GameBadge.Running;
            }

            // A stored Running badge whose game has since stopped falls back to External or
            // Installed according to Facts.IsExternal.
            return Badge == GameBadge.Running
                ? (Facts.IsExternal ? GameBadge.External : GameBadge.Installed)
                : Badge;
        }
    }
    public int ContentId => Item.ContentId;
    public string ContentTitle => Item.ContentTitle;
    public string PrimaryTitle => GameTitleLogic.Resolve(Item.EnglishTitle, Item.PersianTitle, Item.ContentTitle).Primary;
    public string SecondaryTitle => GameTitleLogic.Resolve(Item.EnglishTitle, Item.PersianTitle, Item.ContentTitle).Secondary ?? string.Empty;
    /// <summary>
    /// This is false when the resolver returns no secondary title, because that becomes an empty
    /// string.
    /// </summary>
    public bool HasSecondaryTitle => SecondaryTitle.Length > 0;
    public string CoverImageUrl => Item.CoverImageUrl;
    public bool InAccount => Facts.InSiteLibrary;
    public bool IsAccountOnly => Facts.IsAccountOnly;
    public bool IsFavorite => Item.IsFavorite;
    public bool IsInstalled => Item.InstalledGame is not null;
    /// <summary>Neither downloaded nor installed — the card can only be opened on the site.</summary>
    public bool ShowOpenOnSite => !IsDownloaded && !IsInstalled;
    /// <summary>
    /// Auto-install needs an idle, uninstalled game that has either a pending manual-install
    /// operation id or at least one completed part.
    /// </summary>
    public bool CanAutoInstall => !IsInstalled && !Facts.IsInstalling && !Facts.IsDownloading
        && (Item.ReadyForManualInstallOperationId is not null || IsDownloaded);
    public string PlayButtonText => IsRunning ? "در حال اجرا" : "اجرا";
    public bool CanPlay => IsInstalled && !IsRunning && !Facts.ExecutableMissing;
    public bool IsDownloaded => Item.CompletedPartsCount > 0;
    public string SizeText => IsDownloaded ? PersianFormat.Bytes(Item.TotalSizeBytes) : string.Empty;
    public string PartsText => IsDownloaded
        ? PersianFormat.Number(Item.CompletedPartsCount) + " فایل دانلود شده"
        : Facts.IsDownloading ? "در حال دانلود" : "هنوز دانلود نشده";
    public string PlayTimeText => Facts.PlayedSeconds < PlaySessionMathMinimum
        ? "هنوز اجرا نشده"
        : "زمان بازی: " + PersianFormat.DurationSeconds(Facts.PlayedSeconds);
    /// <summary>
    /// The UTC time is converted to local time so that the relative text is measured against
    /// DateTime.Now.
    /// </summary>
    public string LastPlayedText => Facts.LastPlayedUtc is { } played
        ? "آخرین اجرا: " + PersianFormat.Relative(played.ToLocalTime(), DateTime.Now)
        : string.Empty;

    // The card wears one status label at a time. Problems get the accent tone via BadgeIsProblem;
    // good states the teal tone via BadgeIsGood.
    public string BadgeText => EffectiveBadge switch
    {
        GameBadge.Running => "در حال اجرا",
        GameBadge.Installing => "در حال نصب",
        GameBadge.MissingFile => "فایل گم\u200Cشده",
        GameBadge.ReadyToInstall => "آماده\u200Cی نصب",
        GameBadge.Installed => "نصب\u200Cشده",
        GameBadge.External => "خارجی",
        GameBadge.DownloadedOnly => "فقط دانلودشده",
        GameBadge.Downloading => "در حال دانلود",
        GameBadge.InAccount => "در کتابخانه\u200Cی حساب",
        _ => string.Empty
    };
    /// <summary>
    /// Settled states such as Installed still have text in BadgeText and may be marked good, but
    /// HasBadge hides them. Only Running, Installing, MissingFile, ReadyToInstall, External and
    /// Downloading are shown.
    /// </summary>
    public bool HasBadge => EffectiveBadge is not (GameBadge.None or GameBadge.Installed or GameBadge.DownloadedOnly or GameBadge.InAccount);
    public bool BadgeIsProblem => EffectiveBadge is GameBadge.MissingFile;
    public bool BadgeIsGood => EffectiveBadge is GameBadge.Running or GameBadge.Installed or GameBadge.External;
}
