/*
 * Three verdicts for a recognition pass; Hold is the zero default.
 */
namespace GalteNo.TranslationAgent;

public enum RecognitionVerdict
{
    Hold,
    Updated,
    Cleared
}
