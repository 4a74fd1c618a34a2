/*
 * Refreshes the account's site library, then clears the pending-refresh flag, and declares records
 * pairing library items with their facts and describing progress.
 */
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

public sealed partial class MyGamesViewModel : ObservableObject
{
    private async Task RefreshAccountLibraryAsync()
    {
        await _siteLibrary.RefreshAsync(CancellationToken.None);
        // Cleared only after the refresh completes; if RefreshAsync throws, the flag stays set.
        _accountRefreshRequested = false;
    }

    private sealed record GameCard(LibraryItem Item, GameFacts Facts);

    private sealed record GameProgress(double Percent, bool Indeterminate, string Text);
}
