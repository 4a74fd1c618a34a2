using GalteNo.Common.Results;
using GalteNo.UI.Views;

namespace GalteNo.UI.Services;

/// <summary>Shows the verification box, which runs the check itself, until the player closes it.</summary>
public sealed class VerifyDownloadDialogService : IVerifyDownloadDialogService
{
    public Task ShowAsync(string gameTitle, string boxTitle, Func<CancellationToken, Task<Result>> run)
    {
        new VerifyDownloadWindow(gameTitle, boxTitle, run).PlaceOver();
        return Task.CompletedTask;
    }
}
