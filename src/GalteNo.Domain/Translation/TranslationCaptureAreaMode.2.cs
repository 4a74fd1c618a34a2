/*
 * Whether translation captures the whole game window or manually chosen areas.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationCaptureAreaMode
{
    WholeGameWindow = 0,
    ManualAreas = 1
}
