namespace GalteNo.Domain.Translation;

/// <summary>
/// A glossary term found in a span of text at a known position.
/// </summary>
public sealed record GlossaryMatch(int Index, int Length, GlossaryEntry Entry);
