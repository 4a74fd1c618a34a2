/*
 * OCR engines selectable for translation; Tesseract, value zero, is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationOcrEngine
{
    Tesseract = 0,
    Windows = 1,
    Rapid = 2
}
