using System.Diagnostics;
using System.Windows;
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

/// <summary>Outcome of a batch removal. <see cref="Confirmed"/> is false when the user backed out of the single up-front prompt; <see cref="Outcomes"/> is in run order.</summary>
public sealed record BatchRemovalResult(bool Confirmed, BatchPlan Plan, IReadOnlyList<BatchItemOutcome<(int Id, string Title)>> Outcomes);

/// <summary>
/// Concrete <see cref="IGameManagementActions"/>: ask → act → report, composed from the per-game AppServices.
/// </summary>
internal sealed class GameManagementActions : IGameManagementActions
{
    private readonly IUninstallConfirmationDialogService _dialog;
    private readonly IGameShortcutService _shortcuts;
    private readonly IShortcutPreferenceService _shortcutPreferences;
    private readonly INotificationService _notifications;
    private readonly IUninstallService _uninstall;

    public GameManagementActions(
        IUninstallService uninstall,
        IUninstallConfirmationDialogService dialog,
        INotificationService notifications,
        IGameShortcutService shortcuts,
        IShortcutPreferenceService shortcutPreferences)
    {
        _shortcutPreferences = shortcutPreferences;
        _uninstall = uninstall;
        _dialog = dialog;
        _notifications = notifications;
        _shortcuts = shortcuts;
    }

    public void OpenFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return;

        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folderPath}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Trace.TraceWarning($"Could not open {folderPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Asks the uninstall service for a preview first; a null preview ends the call before any
    /// dialog is shown, and the result is false.
    /// </summary>
    public async Task<bool> ConfirmAndUninstallAsync(int contentId, string title)
    {
        // Removal is never silent: preview tells us what survives a full uninstall, the dialog asks, and only then do we act.
        var preview = await _uninstall.PreviewAsync(contentId).ConfigureAwait(true);
        if (preview is null)
            return false;

        var choice = await _dialog.ShowConfirmationAsync(new UninstallConfirmationViewModel
        {
            ContentTitle = preview.ContentTitle,
            ExecutableStillPresent = preview.ExecutableStillPresent,
            IsExternal = preview.IsExternal
        }).ConfigureAwait(true);
        // A null choice means the dialog was dismissed, so nothing is removed and no notification
        // is shown.
        if (choice is null)
            return false;

        // Downloads are deleted only when the user picked GameAndDownloads; any other choice keeps
        // them.
        var result = await _uninstall.UninstallGameAsync(contentId, choice == UninstallChoice.GameAndDownloads).ConfigureAwait(true);
        if (result.IsSuccess)
        {
            _notifications.ShowUninstallComplete(title);
            return true;
        }

        _notifications.ShowUninstallError(title, result.Error.Message);
        return false;
    }

    /// <summary>
    /// Ask once which files the user wants gone, then uninstall the games one at a time — each call is a complete, separate operation. The outcomes come back to the
    /// caller once the whole batch has finished.
    /// </summary>
    public async Task<BatchRemovalResult> RemoveManyAsync(IReadOnlyList<GameFacts> games, IProgress<string>? progress = null)
    {
        var plan = BatchRunner.PlanRemoval(games);
        if (plan.Run.Count == 0)
            return new BatchRemovalResult(Confirmed: true, plan, Array.Empty<BatchItemOutcome<(int, string)>>());

        // The prompt describes the whole selection: it is one decision, asked once.
        var executableStillPresent = false;
        // Starts true only for a non-empty run, so a single game that is not external clears it
        // through the &= below.
        var allExternal = plan.Run.Count > 0;
        foreach (var (contentId, _) in plan.Run)
        {
            var preview = await _uninstall.PreviewAsync(contentId).ConfigureAwait(true);
            // Any one game whose executable would remain makes the shared prompt warn about it; a
            // missing preview counts as neither present nor external.
            executableStillPresent |= preview?.ExecutableStillPresent ?? false;
            allExternal &= preview?.IsExternal ?? false;
        }

        // Every title goes into the one prompt, so a large selection gives a long heading.
        var names = string.Join("، ", plan.Run.Select(r => r.Title));
        var choice = await _dialog.ShowConfirmationAsync(new UninstallConfirmationViewModel
        {
            ContentTitle = $"{plan.Run.Count} بازی: {names}",
            ExecutableStillPresent = executableStillPresent,
            IsExternal = allExternal
        }).ConfigureAwait(true);

        // Backing out returns Confirmed false with no outcomes, which lets the caller tell a
        // cancel apart from an empty plan.
        if (choice is null)
            return new BatchRemovalResult(Confirmed: false, plan, Array.Empty<BatchItemOutcome<(int, string)>>());

        var deleteFiles = choice == UninstallChoice.GameAndDownloads;
        var done = 0;

        var outcomes = await BatchRunner.RunAsync(
            plan.Run,
            async (game, ct) =>
            {
                // Shows the position before the call, so the first game reads as 1 of N; for
                // example, after two games are done the third reads as 3 of 5.
                progress?.Report($"در حال حذف ({done + 1} از {plan.Run.Count}): {game.Title}");
                var result = await _uninstall.UninstallGameAsync(game.ContentId, deleteFiles, ct).ConfigureAwait(false);
                // The counter is bumped only after the uninstall returns, so progress text never
                // counts a game still in flight.
                done++;
                // A failure carries its error message into the outcome, and a success carries
                // null.
                return (result.IsSuccess, result.IsSuccess ? null : result.Error.Message);
            }).ConfigureAwait(true);

        return new BatchRemovalResult(Confirmed: true, plan, outcomes);
    }

    /// <summary>
    /// Ask WHERE the shortcut should go — desktop, start menu, both or neither — then create or update every chosen one and report what that took. The last choice per game is
    /// remembered, so the prompt arrives with the box the user actually wants ticked.
    /// </summary>
    public async Task<bool> CreateShortcutAsync(int contentId, string title)
    {
        var current = await _shortcutPreferences.GetAsync(contentId).ConfigureAwait(true);
        var window = new ShortcutChoiceWindow(title, current);
        // Anything other than a true dialog result, or a null Choice, leaves both the preference
        // and the shortcuts untouched.
        if (window.PlaceOver() is not true || window.Choice is not { } choice)
            return false;

        // The choice is saved before the shortcuts are created, so it is remembered even if
        // creation fails.
        await _shortcutPreferences.SetAsync(contentId, choice).ConfigureAwait(true);
        var result = await _shortcuts.CreateOrUpdateAsync(contentId, choice.Desktop, choice.StartMenu).ConfigureAwait(true);
        if (result.IsFailure)
        {
            // The NotInstalled message is shown as it is; any other error gets a generic failure
            // prefix.
            _notifications.ShowInfo(title, result.Error.Code == "Shortcut.NotInstalled" ? result.Error.Message : $"ساخت میان‌بر ناموفق بود: {result.Error.Message}");
            return false;
        }

        // A choice with neither box ticked falls through to the start-menu message.
        _notifications.ShowInfo(title, choice.Desktop && choice.StartMenu
            ? "میان‌بر در دسکتاپ و منوی استارت ساخته یا به‌روز شد."
            : choice.Desktop ? "میان‌بر روی دسکتاپ ساخته یا به‌روز شد." : "میان‌بر در منوی استارت ساخته یا به‌روز شد.");
        return true;
    }
}
