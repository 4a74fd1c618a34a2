/*
 * Enumerates the agent's run modes, with None as the zero default.
 */
namespace GalteNo.TranslationAgent;

public enum AgentMode
{
    None,
    ShowHelp,
    Preflight,
    PrepareGame,
    RecognizeImage,
    Overlay,
    Capture,
    ProbeWindow,
    Serve,
    Translate,
    Compare
}
