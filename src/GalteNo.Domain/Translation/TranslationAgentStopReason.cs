/*
 * Reasons the translation agent stopped; Normal, value zero, is the default reason.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationAgentStopReason
{
    Normal,
    CpuNotSupported,
    MissingDependency,
    EngineInitializationFailed,
    AlreadyRunning,
    Crashed,
    EnginePowerSwitched,
    DllReloadedIntoLiveClient
}
