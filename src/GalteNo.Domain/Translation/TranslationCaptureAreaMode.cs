/*
 * Capture either the whole game window or manual areas; WholeGameWindow is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationCaptureAreaMode
{
    WholeGameWindow,
    ManualAreas
}
