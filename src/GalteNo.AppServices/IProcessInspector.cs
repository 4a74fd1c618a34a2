/*
 * Internal process queries by id: a nullable UTC start time, and a disposable watch that runs a
 * callback on exit.
 */
namespace GalteNo.AppServices;

internal interface IProcessInspector
{
    DateTime? GetStartTimeUtc(int processId);

    IDisposable WatchExit(int processId, Action onExit);
}
