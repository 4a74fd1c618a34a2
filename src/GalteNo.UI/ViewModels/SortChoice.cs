using GalteNo.Api;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One row of the shared-translation ordering menu: the sort to request and
/// its Persian <see cref="Title"/>.
/// </summary>
public sealed record SortChoice(SharedTranslationSort Sort, string Title);
