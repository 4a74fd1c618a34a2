using System;

namespace GalteNo.UI.Services;

/// <summary>Moves between the launcher's pages.</summary>
public interface INavigationService
{
    /// <summary>
    /// The path is relative to the store site, not a full address.
    /// </summary>
    void NavigateToWebPath(string path);

    void NavigateToGameDetails(int contentId);

    void NavigateToDashboard();

    void NavigateToDashboardList(string key);

    void NavigateToHome();

    void NavigateToStore();

    void NavigateToLibrary();

    void NavigateToPurchases();

    void NavigateToDownloads();

    void NavigateToInstalledGames();

    void NavigateToCollections();

    void NavigateToAccountPath(string path);

    void NavigateToSettings();

    void NavigateToUpdates();

    /// <summary>Raised when the back/forward history changes.</summary>
    event EventHandler HistoryChanged;

    /// <summary>
    /// Read CanGoBack and CanGoForward again whenever HistoryChanged is raised.
    /// </summary>
    bool CanGoBack { get; }

    bool CanGoForward { get; }

    void GoBack();

    void GoForward();

    /// <summary>Records a web page the view has shown.</summary>
    void NotifyWebPage(string url, string title);
}

/// <summary>The kind of page a history entry points to.</summary>
internal enum NavKind
{
    /// <summary>
    /// Each history entry records one of these kinds. GameDetails and DashboardList also need their
    /// id or key to be rebuilt.
    /// </summary>
    Dashboard,
    DashboardList,
    Downloads,
    InstalledGames,
    Collections,
    Settings,
    GameDetails,
    Web,
}
