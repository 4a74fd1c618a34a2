namespace GalteNo.AppServices;

/// <summary>
/// How many terms a glossary file added and how many it overwrote.
/// </summary>
public sealed record GlossaryImportOutcome(int Added, int Updated);
