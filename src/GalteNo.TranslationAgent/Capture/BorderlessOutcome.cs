/*
 * Outcomes of making a window borderless; Applied is the zero default.
 */
using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Capture;

internal enum BorderlessOutcome
{
    Applied,
    AlreadyBorderless,
    NotApplicable,
    AccessDenied
}
