using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// ViewModel of the <c>بازی‌های من</c> page: the live library view-model.
/// </summary>
public sealed partial class MyGamesViewModel : ObservableObject
{
}

/// <summary>
/// Header row that separates groups of notification rows in the list; it carries only the title
/// text.
/// </summary>
public sealed record NotificationGroupHeader(string Title);
