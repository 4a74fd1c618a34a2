/*
 * Lifecycle states of the translation agent and the reasons it stops; Stopped and Normal are the
 * zero defaults.
 */
namespace GalteNo.Domain.Translation;

public enum TranslationAgentState
{
    Stopped = 0,
    Starting = 1,
    Initializing = 2,
    Ready = 3,
    Attached = 4,
    Translating = 5,
    Stopping = 6,
    Error = 7
}

public enum TranslationAgentStopReason
{
    Normal = 0,
    CpuNotSupported = 1,
    MissingDependency = 2,
    EngineInitializationFailed = 3,
    AlreadyRunning = 4,
    Crashed = 5
}
