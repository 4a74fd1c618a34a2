using GalteNo.UI.Views;

namespace GalteNo.UI.Services;

/// <summary>گزینه‌ی انتخاب‌شده‌ی «بررسی و رفع مشکل نصب» + روش اجرایش.</summary>
public sealed record InstallCheckAction(
    string Text,
    Func<Task<bool>> Run,
    bool IsDanger = false);

/// <summary>نتیجه‌ی بررسی یک نصب، با توصیه‌های رفع مشکل.</summary>
public sealed record InstallCheckResult(
    bool IsHealthy,
    string Headline,
    string Detail,
    IReadOnlyList<InstallCheckAction> Actions);

public sealed class InstallCheckDialogService : IInstallCheckDialogService
{
    public Task<InstallCheckAction> ShowAsync(
        string gameTitle,
        Func<CancellationToken, Task<InstallCheckResult>> check)
    {
        // The window runs the check itself and records the option the user picks.
        var window = new InstallCheckWindow(gameTitle, check);
        GalteNo.UI.Views.Modal.ModalWindow.PlaceOver(window);
        // The chosen action is read only after PlaceOver returns, so the dialog is treated as
        // finished by then.
        return Task.FromResult(window.Chosen);
    }
}
