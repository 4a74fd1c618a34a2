/*
 * OCR engines available for translation; Tesseract, value zero, is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationOcrEngine
{
    Tesseract,
    Windows,
    Rapid
}
