/*
 * Kinds of glossary entry: Name, Interface or Custom; Name is the default.
 */
namespace GalteNo.Domain.Translation;

public enum GlossaryKind
{
    Name,
    Interface,
    Custom
}
