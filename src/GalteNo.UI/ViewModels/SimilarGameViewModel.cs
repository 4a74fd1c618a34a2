using System.Windows.Input;

namespace GalteNo.UI.ViewModels;

// Detail-page small cards; Info feeds the shared hover card.
public sealed record SimilarGameViewModel(int Id, string Title, string CoverUrl, ICommand Open, GameHoverInfo Info);

/// <summary>
/// Values are display text already formatted by the caller.
/// </summary>
public sealed record SessionLineViewModel(string When, string Duration, string Source);
