/*
 * Contract for starting and stopping a process, and exposing its port, secret and optional process
 * id.
 */
using GalteNo.Common.Results;

namespace GalteNo.Download.Aria2;

public interface IAria2ProcessManager
{
    Task<Result> EnsureStartedAsync(CancellationToken cancellationToken = default);

    void Stop();

    int Port { get; }

    string Secret { get; }

    int? ProcessId { get; }
}
