using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Services;

/// <summary>Opens the download settings window.</summary>
public interface IDownloadSettingsDialogService
{
    /// <summary>Opens the window.</summary>
    void ShowSettings(DownloadSettingsViewModel viewModel);
}

/// <summary>Opens the visual hardware comparison.</summary>
public interface IHardwareComparisonDialogService
{
    /// <summary>Shows the comparison and returns the user's answer.</summary>
    Task<bool> ShowComparisonAsync(HardwareComparisonViewModel viewModel);
}

/// <summary>Confirms external game links.</summary>
public interface IExternalGameDialogService
{
    /// <summary>True when the user allows the external link for this game.</summary>
    Task<bool> ShowAsync();
}

/// <summary>Opens the account dialog when a game requires a session.</summary>
public interface IAccountDialogService
{
    /// <summary>True when the user has a valid session after the dialog.</summary>
    Task<bool> ShowSignInAsync(string? reason = null);
}

/// <summary>The verification box: it does the checks itself and only reports what was found.</summary>
public interface IVerifyDownloadDialogService
{
    /// <summary>Shows the box and the check that runs inside it.</summary>
    Task ShowAsync(string gameTitle, string boxTitle, Func<CancellationToken, Task<Common.Results.Result>> run);
}

/// <summary>Reviews a game before it is opened.</summary>
public interface IInstallCheckDialogService
{
    /// <summary>What the user chose to do.</summary>
    Task<InstallCheckAction> ShowAsync(string gameTitle, Func<CancellationToken, Task<InstallCheckResult>> check);
}

/// <summary>The first-translation notice for a game.</summary>
public interface ITranslationGuidanceDialogService
{
    /// <summary>True when the user wants to read the guidance and confirm.</summary>
    Task<bool> ConfirmAsync(string gameTitle, bool willAskForRegion);
}

/// <summary>Opens a file picker and returns a full path.</summary>
public interface IFilePickerService
{
    /// <summary>Selected file (absolute path); null when canceled.</summary>
    string? PickFile(string title, string filter);
}

/// <summary>The composed uninstall confirmation.</summary>
public interface IUninstallConfirmationDialogService
{
    /// <summary>Shows the confirmation and resolves with the chosen option, or null when the user cancels.</summary>
    Task<UninstallChoice?> ShowConfirmationAsync(UninstallConfirmationViewModel viewModel);
}

/// <summary>Chooses a library for a game and shows the move of its files.</summary>
public interface IGameLocationDialogService
{
    /// <summary>Lets the user pick one of the libraries; the disabled ones map to the reason they cannot be chosen.</summary>
    string? ChooseLibrary(string title, string game, string note, string confirmText, IReadOnlyList<LibraryFolderInfo> libraries, IReadOnlyDictionary<string, string> disabled);

    /// <summary>Shows the move and the work that runs inside it.</summary>
    Task ShowMoveAsync(string game, Func<IProgress<MoveProgress>, CancellationToken, Task<Result<MoveOutcome>>> run);
}
