/*
 * Holds an installer's exit code and whether a restart is required.
 */
namespace GalteNo.Installation;

public sealed record InstallOutcome(int ExitCode, bool RequiresRestart);
