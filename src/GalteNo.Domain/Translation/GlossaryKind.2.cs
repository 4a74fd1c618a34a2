namespace GalteNo.Domain.Translation;

/// <summary>
/// How a glossary term is used when it appears in dialogue.
/// Explicit values keep stored glossary kinds stable across reordering.
/// </summary>
public enum GlossaryKind
{
    /// <summary>A proper name — usually kept untranslated, but with its own rendering.</summary>
    Name = 0,

    /// <summary>A term that has a single agreed translation wherever it occurs.</summary>
    Interface = 1,

    Custom = 2
}
