/*
 * A rectangle given by X, Y, width and height, with an IsException flag.
 */
namespace GalteNo.Domain.Translation;

public sealed record OcrAreaDefinition(int X, int Y, int Width, int Height, bool IsException);
