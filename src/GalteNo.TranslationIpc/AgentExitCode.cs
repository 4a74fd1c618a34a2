namespace GalteNo.TranslationIpc;

/// <summary>
/// کدهای خروج Agent که برای UI و اسکریپت‌های محلی قابل فهم باشند.
/// </summary>
public enum AgentExitCode
{
    /// <summary>
    /// Values are fixed integers read by processes outside the agent, so existing numbers must not
    /// be renumbered.
    /// </summary>
    Success = 0,
    InvalidArguments = 1,
    CpuNotSupported = 2,
    MissingDependency = 3,
    EngineInitializationFailed = 4,
    InvalidInput = 5,
    NoTextRecognized = 6,
    OcrFailed = 7,
    AlreadyRunning = 8
}
