using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Library;
using GalteNo.UI.Dialogs;
using GalteNo.UI.Messages;
using GalteNo.UI.Services;
using GalteNo.UI.Services.IShellServices.Navigation;
using Wpf.Ui.Controls;
using Forms = System.Windows.Forms;
using IOPath = System.IO.Path;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// Mes Jeux — jeux du compte présentés en cartes (couvertures), rangés en
/// collections ; favoris, jeux masqués, couvertures personnalisées, taille des
/// cartes et actions d'installation (dossier, raccourci, déplacement, mise à jour).
/// </summary>
public sealed partial class MyGamesViewModel : ObservableObject
{
    /// <summary>
    /// Any exception from RefreshAsync reaches the caller and skips the flag reset below.
    /// </summary>
    private async Task SilentRefreshSiteLibraryAsync()
    {
        await _siteLibrary.RefreshAsync();
        // Cleared only once the refresh completes, so if RefreshAsync throws, the account refresh
        // request stays pending.
        _accountRefreshRequested = false;
    }

    private sealed record GameCard(LibraryItem Item, GameFacts Facts);

    private sealed record GameProgress(double Percent, bool Indeterminate, string Text);
}
