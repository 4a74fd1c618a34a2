using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalteNo.AppServices;

namespace GalteNo.UI.Services;

/// <summary>Starts games, plainly or through the translator.</summary>
public interface IGameLaunchActions
{
    /// <summary>Starts the game.</summary>
    Task<bool> PlayAsync(int contentId, string title);

    /// <summary>Starts the game with the translator.</summary>
    Task<bool> PlayTranslatedAsync(int contentId, string title);

    /// <summary>True when a translated start is possible.</summary>
    bool CanPlayTranslated { get; }

    /// <summary>True when the translator is turned on.</summary>
    bool IsTranslatorEnabled { get; }
}

/// <summary>Manages installed games.</summary>
public interface IGameManagementActions
{
    /// <summary>Opens the folder in the file explorer.</summary>
    void OpenFolder(string folderPath);

    /// <summary>Asks for confirmation and uninstalls the game.</summary>
    Task<bool> ConfirmAndUninstallAsync(int contentId, string title);

    /// <summary>Removes several games at once.</summary>
    Task<BatchRemovalResult> RemoveManyAsync(IReadOnlyList<GameFacts> games, IProgress<string>? progress = null);

    /// <summary>Creates a desktop shortcut for the game.</summary>
    Task<bool> CreateShortcutAsync(int contentId, string title);
}
