/*
 * Immutable records that bundle a shared translation's lines, glossary entries and atmosphere
 * notes into one package.
 */
namespace GalteNo.Api;

public sealed record SharedGlossaryEntry(string Term, string Translation, string Kind, bool Edited, int Uses);
public sealed record SharedAtmosphere(string Description, string Brief, bool Edited);
/// <summary>
/// Atmosphere defaults to null, so callers may leave it out.
/// </summary>
public sealed record SharedTranslationPackage(IReadOnlyList<SharedLine> Lines, IReadOnlyList<SharedGlossaryEntry> Glossary, SharedAtmosphere? Atmosphere = null);
