using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNo.UI.ViewModels;

public sealed partial class MyGamesViewModel : ObservableObject
{
}
