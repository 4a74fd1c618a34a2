namespace GalteNo.Domain.Translation;

/// <summary>
/// Explicit values keep stored glossary kinds stable across reordering.
/// </summary>
public enum GlossaryKind
{
    Name = 0,
    Interface = 1,
    Custom = 2
}
