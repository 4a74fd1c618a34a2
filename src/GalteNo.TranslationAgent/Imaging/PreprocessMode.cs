/*
 * Image preprocessing choices, with Off as the zero default value.
 */
using System.Runtime.Versioning;
using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Imaging;

public enum PreprocessMode
{
    Off,
    Greyscale,
    Adaptive,
    LocalContrast
}
