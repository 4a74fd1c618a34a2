using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

/// <summary>
/// Owns the window for the hardware comparison dialog: places it over the current window and hands back its result.
/// </summary>
public sealed class HardwareComparisonDialogService : IHardwareComparisonDialogService
{
    /// <summary>
    /// The returned task completes when the window reports its result; the return value of
    /// PlaceOver is ignored here.
    /// </summary>
    public Task<bool> ShowComparisonAsync(HardwareComparisonViewModel viewModel)
    {
        var window = new HardwareComparisonWindow(viewModel);
        window.PlaceOver();
        return window.ResultAsync;
    }
}
