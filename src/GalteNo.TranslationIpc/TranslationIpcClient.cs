/*
 * Connects to the agent's named pipe and turns each request into a correlated round trip.
 * SendAndAwaitAsync stamps a fresh id, parks a completion source in _pending, writes the message
 * under the write gate, and waits for the background read loop to deliver the reply with the same
 * id. Messages whose id is zero or not pending are treated as pushes and raised as the typed
 * events. ConnectAsync must succeed first; until then every request fails with NotConnected. When
 * the read loop ends for any reason it fails every pending request with a Disconnected error and
 * raises Disconnected, and DisposeAsync drives that same path by cancelling and closing the pipe.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationIpc;

public sealed class TranslationIpcClient : IAsyncDisposable
{
    /// <summary>
    /// Holds requests that are waiting for a reply, keyed by correlation id. Each entry is added
    /// before its write and removed in SendAndAwaitAsync's finally, and FailAllPending empties the
    /// dictionary when the read loop ends.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<IpcMessage>> _pending = new();
    /// <summary>
    /// Lets only one writer use the pipe at a time, so concurrent requests cannot interleave their
    /// frames.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Cancels the read loop. It is separate from the token passed to ConnectAsync, so that token
    /// only bounds the connect attempt and not the connection's lifetime.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private NamedPipeClientStream? _pipe;
    private Task? _readLoop;
    /// <summary>
    /// Holds the last correlation id handed out. It is incremented before use, so ids start at 1
    /// and never equal the 0 that Dispatch treats as an uncorrelated push.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call, so any later call returns at once.
    /// </summary>
    private int _disposed;

    public event EventHandler<TranslationAgentState>? StateChanged;
    public event EventHandler? Disconnected;
    public event EventHandler<CaptureAreas>? RegionSelected;
    public event EventHandler<AreaProfiles>? AreaProfilesSelected;
    public event EventHandler<AppearanceSnapshot>? AppearanceSaved;
    public event EventHandler<CacheBatch>? CacheFlushed;
    public event EventHandler<GlossaryBatch>? GlossaryFlushed;
    public event EventHandler<IReadOnlyList<ProviderUsageDto>>? UsageReported;

    public bool IsConnected => _pipe is { IsConnected: true };

    public async Task<Result> ConnectAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        var pipe = new NamedPipeClientStream(
            ".",
            TranslationIpcNames.PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // This overload takes milliseconds, so a 5-second timeout becomes 5000. When it expires it
        // throws TimeoutException, which maps to ConnectTimeout.
        Task connectWithTimeout() => pipe.ConnectAsync((int)timeout.TotalMilliseconds, cancellationToken);

        // Each failure disposes the half-made pipe and returns without touching _pipe or starting
        // a read loop.
        try
        {
            await connectWithTimeout().ConfigureAwait(false);
        }
        catch (TimeoutException) { await pipe.DisposeAsync().ConfigureAwait(false); return Result.Failure(IpcErrors.ConnectTimeout); }
        catch (IOException) { await pipe.DisposeAsync().ConfigureAwait(false); return Result.Failure(IpcErrors.ConnectFailed); }
        catch (OperationCanceledException) { await pipe.DisposeAsync().ConfigureAwait(false); return Result.Failure(IpcErrors.ConnectCancelled); }

        _pipe = pipe;
        // The read loop starts only after _pipe is set, because it reads from that field.
        _readLoop = Task.Run(() => ReadLoopAsync(_shutdown.Token));
        return Result.Success();
    }

    public Task<Result> StartSessionAsync(
        SessionParameters parameters,
        CancellationToken cancellationToken = default) =>
        RequestAsync(
            new IpcMessage { Type = IpcMessageType.StartSession, Session = parameters },
            cancellationToken);

    /// <summary>Asks the Agent to begin capture, optionally for the given process.</summary>
    public Task<Result> BeginCaptureAsync(
        int? gameProcessId = null,
        CancellationToken cancellationToken = default) =>
        RequestAsync(
            new IpcMessage { Type = IpcMessageType.BeginCapture, ProcessId = gameProcessId },
            cancellationToken);

    public Task<Result> WarmUpCacheAsync(
        CacheBatch batch,
        CancellationToken cancellationToken = default) =>
        RequestAsync(
            new IpcMessage { Type = IpcMessageType.WarmUpCache, Cache = batch },
            cancellationToken);

    /// <summary>Seeds the Agent's glossary from the given batch.</summary>
    public Task<Result> WarmUpGlossaryAsync(
        GlossaryBatch batch,
        CancellationToken cancellationToken = default) =>
        RequestAsync(
            new IpcMessage { Type = IpcMessageType.WarmUpGlossary, Glossary = batch },
            cancellationToken);

    /// <summary>Pushes a guidance note to the Agent.</summary>
    public Task<Result> SetNoticeAsync(
        string? notice,
        CancellationToken cancellationToken = default) =>
        RequestAsync(
            new IpcMessage { Type = IpcMessageType.Notice, Notice = notice ?? string.Empty },
            cancellationToken);

    public Task<Result> SetStyleBriefAsync(
        string? brief,
        CancellationToken cancellationToken = default) =>
        RequestAsync(
            new IpcMessage { Type = IpcMessageType.StyleBrief, Style = brief ?? string.Empty },
            cancellationToken);

    public Task<Result> StopSessionAsync(CancellationToken cancellationToken = default) =>
        RequestAsync(new IpcMessage { Type = IpcMessageType.StopSession }, cancellationToken);

    public async Task<Result<TranslationAgentState>> GetStateAsync(
        CancellationToken cancellationToken = default)
    {
        // The agent answers GetState with a StateChanged message that carries the request id, so
        // Dispatch routes it here rather than to the StateChanged event. A reply without State
        // counts as malformed.
        var reply = await SendAndAwaitAsync(
            new IpcMessage { Type = IpcMessageType.GetState },
            cancellationToken).ConfigureAwait(false);

        if (reply.IsFailure)
            return Result.Failure<TranslationAgentState>(reply.Error);

        if (reply.Value.State is not { } state)
            return Result.Failure<TranslationAgentState>(IpcErrors.MalformedReply);

        return Result.Success(state);
    }

    private async Task<Result> RequestAsync(
        IpcMessage request,
        CancellationToken cancellationToken)
    {
        var reply = await SendAndAwaitAsync(request, cancellationToken).ConfigureAwait(false);
        // Discards the reply payload and keeps only success or the mapped error.
        return reply.IsFailure ? Result.Failure(reply.Error) : Result.Success();
    }

    private async Task<Result<IpcMessage>> SendAndAwaitAsync(
        IpcMessage request,
        CancellationToken cancellationToken)
    {
        if (!IsConnected)
            return Result.Failure<IpcMessage>(IpcErrors.NotConnected);

        var id = Interlocked.Increment(ref _nextId);
        var correlated = request with { Id = id };
        // Continuations run asynchronously, so completing a request from the read loop does not
        // run the caller's code on the read loop's thread and hold up further reads.
        var completion = new TaskCompletionSource<IpcMessage>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The entry is registered before writing, so a reply that arrives before the write call
        // returns still finds its completion source.
        _pending[id] = completion;
        try
        {
            await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await IpcChannel.WriteAsync(_pipe!, correlated, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }

            // The cancellation hook is registered only after the write. Cancellation during the
            // gate wait or the write surfaces directly as OperationCanceledException, and either
            // way the result is RequestCancelled.
            await using var registration = cancellationToken.Register(
                () => completion.TrySetCanceled(cancellationToken)).ConfigureAwait(false);

            var reply = await completion.Task.ConfigureAwait(false);
            // An Error reply, including the synthetic one from FailAllPending, becomes a failure.
            // A missing code or message falls back to AgentError's.
            return reply.Type == IpcMessageType.Error
                ? Result.Failure<IpcMessage>(new Error(
                    reply.ErrorCode ?? IpcErrors.AgentError.Code,
                    reply.ErrorMessage ?? IpcErrors.AgentError.Message))
                : Result.Success(reply);
        }
        catch (OperationCanceledException)
        {
            return Result.Failure<IpcMessage>(IpcErrors.RequestCancelled);
        }
        catch (IOException)
        {
            // Write failures on a broken or disposed pipe are reported as Disconnected rather than
            // thrown.
            return Result.Failure<IpcMessage>(IpcErrors.Disconnected);
        }
        catch (ObjectDisposedException)
        {
            return Result.Failure<IpcMessage>(IpcErrors.Disconnected);
        }
        finally
        {
            // Always drops the entry, so a cancelled or failed request leaves nothing for a late
            // reply to complete. Such a reply then falls through to the push checks in Dispatch.
            _pending.TryRemove(id, out _);
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var message = await IpcChannel.ReadAsync(_pipe!, cancellationToken).ConfigureAwait(false);
                if (message is null)
                    break; // Agent Pipe را بسته است.

                Dispatch(message);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (InvalidDataException)
        {
            // Only this exit also closes the pipe; the other exits leave it open.
            _pipe?.Dispose();
        }
        finally
        {
            // Runs on every exit, cancellation included, so no request keeps waiting once reading
            // stops.
            FailAllPending();
            Disconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Dispatch(IpcMessage message)
    {
        // Correlated replies take priority: a message whose id matches a waiting request completes
        // it, even if its type would otherwise be a push.
        if (message.Id != 0 && _pending.TryGetValue(message.Id, out var completion))
        {
            completion.TrySetResult(message);
            return;
        }

        if (message is { Type: IpcMessageType.StateChanged, State: { } state })
        {
            StateChanged?.Invoke(this, state);
            return;
        }

        if (message is { Type: IpcMessageType.AreaProfilesSelected, Profiles: { } profiles })
        {
            // The profile list is rebuilt through AreaProfiles.Create from its items and active
            // index rather than raised as received.
            AreaProfilesSelected?.Invoke(this, AreaProfiles.Create(profiles.Items, profiles.ActiveIndex));
            return;
        }

        if (message is { Type: IpcMessageType.AppearanceSaved, Appearance: { } appearance })
        {
            AppearanceSaved?.Invoke(this, appearance);
            return;
        }

        if (message is { Type: IpcMessageType.RegionSelected, Region: { } region })
        {
            // Prefers the full Areas set. When only the bounding Region arrived, it is wrapped as
            // a single area.
            RegionSelected?.Invoke(this, message.Areas ?? CaptureAreas.FromSingle(region));
            return;
        }

        if (message is { Type: IpcMessageType.UsageReport, Usage: { } usage })
        {
            UsageReported?.Invoke(this, usage);
            return;
        }

        if (message is { Type: IpcMessageType.GlossaryFlush, Glossary: { } glossary })
        {
            GlossaryFlushed?.Invoke(this, glossary);
            return;
        }

        // Pushes of any other type, and pushes missing their payload, are dropped silently.
        if (message is { Type: IpcMessageType.CacheFlush, Cache: { } cache })
            CacheFlushed?.Invoke(this, cache);
    }

    private void FailAllPending()
    {
        // Completes each request with a synthetic Error message rather than an exception, so
        // SendAndAwaitAsync turns it into a Disconnected failure through its normal reply path.
        foreach (var (id, completion) in _pending)
        {
            completion.TrySetResult(new IpcMessage
            {
                Type = IpcMessageType.Error,
                Id = id,
                ErrorCode = IpcErrors.Disconnected.Code,
                ErrorMessage = IpcErrors.Disconnected.Message
            });
        }

        _pending.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling and then closing the pipe lets the read loop finish. Awaiting it below means
        // pending requests are failed and Disconnected is raised before the gate and token source
        // are disposed.
        await _shutdown.CancelAsync().ConfigureAwait(false);

        if (_pipe is not null)
        {
            await _pipe.DisposeAsync().ConfigureAwait(false);
            _pipe = null;
        }

        if (_readLoop is not null)
        {
            try
            {
                await _readLoop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _shutdown.Dispose();
        _writeGate.Dispose();
    }
}
