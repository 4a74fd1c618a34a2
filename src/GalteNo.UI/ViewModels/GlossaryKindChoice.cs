using GalteNo.Domain.Translation;

namespace GalteNo.UI.ViewModels;

/// <summary>One entry in the kind the player picks for a custom term.</summary>
public sealed record GlossaryKindChoice(GlossaryKind Kind, string Title);
