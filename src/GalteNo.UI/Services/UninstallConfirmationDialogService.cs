using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;

namespace GalteNo.UI.Services;

/// <summary>Shows the uninstall confirmation over the current window and hands back the choice.</summary>
public sealed class UninstallConfirmationDialogService : IUninstallConfirmationDialogService
{
    public Task<UninstallChoice?> ShowConfirmationAsync(UninstallConfirmationViewModel viewModel)
    {
        var window = new UninstallConfirmationWindow(viewModel);
        window.PlaceOver();
        return window.ResultAsync;
    }
}
