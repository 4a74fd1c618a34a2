/*
 * States of the translation agent, Stopped through Error; Stopped, value zero, is the default.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationAgentState
{
    Stopped,
    Starting,
    Initializing,
    Ready,
    Attached,
    Translating,
    Stopping,
    Error
}
