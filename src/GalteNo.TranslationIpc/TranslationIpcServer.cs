/*
 * Hosts the agent's end of the local pipe and turns each incoming request into a call on a
 * host-supplied callback, answering with an Ack or an Error that echoes the request id. RunAsync
 * accepts one client and raises ClientConnected. ServeAsync then reads and handles requests one at
 * a time until the stream ends, fails or a StopSession is handled, after which ClientDisconnected
 * is raised. Lifecycle requests also push StateChanged messages with id 0. The host can push
 * region, profile, appearance, usage, cache and glossary messages at any time, and every write
 * goes through SendAsync, whose gate keeps the serving loop and those pushes from interleaving.
 */
using System.IO.Pipes;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationIpc;

public sealed class TranslationIpcServer : IAsyncDisposable
{
    private readonly Func<SessionParameters, CancellationToken, Task<Result>> _onStartSession;
    private readonly Func<CancellationToken, Task> _onStopSession;
    /// <summary>
    /// Reads the host's current state synchronously. It is used for GetState replies and for the
    /// state push after BeginCapture.
    /// </summary>
    private readonly Func<TranslationAgentState> _getState;
    /// <summary>
    /// Each optional callback left null makes its request type answer with an
    /// Ipc.UnsupportedMessage error instead of an Ack.
    /// </summary>
    private readonly Func<int?, CancellationToken, Task<Result>>? _onBeginCapture;
    private readonly Func<CacheBatch, CancellationToken, Task<Result>>? _onWarmUp;
    private readonly Func<GlossaryBatch, CancellationToken, Task<Result>>? _onWarmUpGlossary;
    private readonly Func<string, CancellationToken, Task<Result>>? _onStyleBrief;
    private readonly Func<string, CancellationToken, Task<Result>>? _onNotice;
    /// <summary>
    /// Serializes writes from the serving loop and from the host's Publish calls, which can run at
    /// the same time.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// The current server stream. It is replaced on each RunAsync call and set to null on disposal.
    /// </summary>
    private NamedPipeServerStream? _pipe;
    private int _disposed;

    public event EventHandler? ClientConnected;
    public event EventHandler? ClientDisconnected;

    /// <summary>Fired when the UI asks the Agent to stop - lets the host cancel in-flight work fast.</summary>
    public event EventHandler? StopRequested;

    public TranslationIpcServer(
        Func<SessionParameters, CancellationToken, Task<Result>> onStartSession,
        Func<CancellationToken, Task> onStopSession,
        Func<TranslationAgentState> getState,
        Func<int?, CancellationToken, Task<Result>>? onBeginCapture = null,
        Func<CacheBatch, CancellationToken, Task<Result>>? onWarmUp = null,
        Func<GlossaryBatch, CancellationToken, Task<Result>>? onWarmUpGlossary = null,
        Func<string, CancellationToken, Task<Result>>? onStyleBrief = null,
        Func<string, CancellationToken, Task<Result>>? onNotice = null)
    {
        _onStyleBrief = onStyleBrief;
        _onNotice = onNotice;
        _onStartSession = onStartSession;
        _onStopSession = onStopSession;
        _getState = getState;
        _onBeginCapture = onBeginCapture;
        _onWarmUp = onWarmUp;
        _onWarmUpGlossary = onWarmUpGlossary;
    }

    /// <summary>
    /// Each call serves a single client: it replaces any previous stream, waits for a connection,
    /// and returns when that connection ends.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        if (_pipe is not null)
            await _pipe.DisposeAsync().ConfigureAwait(false);

        // MaxServerInstances is 1, so only one server stream with this name can exist at a time.
        _pipe = new NamedPipeServerStream(
            TranslationIpcNames.PipeName,
            PipeDirection.InOut,
            TranslationIpcNames.MaxServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);

        // Cancellation or a pipe error while waiting returns quietly, and neither connection event
        // is raised.
        try
        {
            await _pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (IOException)
        {
            return;
        }

        ClientConnected?.Invoke(this, EventArgs.Empty);

        // ClientDisconnected fires in finally, so it is raised even when serving ends by an
        // exception, such as a cancelled reply write.
        try
        {
            await ServeAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ClientDisconnected?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task ServeAsync(CancellationToken cancellationToken)
    {
        // Requests are handled strictly in order. The next read starts only after the previous
        // handler and its writes finish, so a slow callback delays every later request.
        while (!cancellationToken.IsCancellationRequested)
        {
            IpcMessage? request;
            try
            {
                request = await IpcChannel.ReadAsync(_pipe!, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                return;
            }
            catch (InvalidDataException)
            {
                return;
            }

            // A null read means the client closed the stream.
            if (request is null)
                return;

            await HandleAsync(request, cancellationToken).ConfigureAwait(false);

            // Returns after a StopSession is handled, which ends this connection and lets RunAsync
            // raise ClientDisconnected.
            if (request.Type == IpcMessageType.StopSession)
                return;
        }
    }

    private async Task HandleAsync(IpcMessage request, CancellationToken cancellationToken)
    {
        switch (request.Type)
        {
            case IpcMessageType.StartSession:
                await HandleStartAsync(request, cancellationToken).ConfigureAwait(false);
                break;

            case IpcMessageType.StopSession:
                // Raised before the stop callback is awaited, so the host can cancel running work
                // while the stop itself proceeds.
                StopRequested?.Invoke(this, EventArgs.Empty);
                await _onStopSession(cancellationToken).ConfigureAwait(false);
                await SendAsync(
                    new IpcMessage { Type = IpcMessageType.Ack, Id = request.Id },
                    cancellationToken).ConfigureAwait(false);
                // The Ack is sent before the Stopped push, so the client's StopSessionAsync completes
                // first and Stopped arrives as an uncorrelated event.
                await PublishStateAsync(TranslationAgentState.Stopped, cancellationToken).ConfigureAwait(false);
                break;

            case IpcMessageType.BeginCapture:
                await HandleBeginCaptureAsync(request, cancellationToken).ConfigureAwait(false);
                break;

            case IpcMessageType.WarmUpCache:
                await HandleWarmUpAsync(request, cancellationToken).ConfigureAwait(false);
                break;

            case IpcMessageType.WarmUpGlossary:
                await HandleWarmUpGlossaryAsync(request, cancellationToken).ConfigureAwait(false);
                break;

            case IpcMessageType.StyleBrief:
                await HandleStyleBriefAsync(request, cancellationToken).ConfigureAwait(false);
                break;

            case IpcMessageType.Notice:
                await HandleNoticeAsync(request, cancellationToken).ConfigureAwait(false);
                break;

            case IpcMessageType.GetState:
                // The reply uses the StateChanged type but carries the request id. That lets the
                // client match it to the GetState request instead of treating it as a push.
                await SendAsync(
                    new IpcMessage
                    {
                        Type = IpcMessageType.StateChanged,
                        Id = request.Id,
                        State = _getState()
                    },
                    cancellationToken).ConfigureAwait(false);
                break;

            default:
                // Unknown types get an error reply rather than ending the connection, so the
                // client's request completes and the loop keeps reading.
                await SendErrorAsync(
                    request.Id,
                    "Ipc.UnsupportedMessage",
                    $"پیام پشتیبانی‌نشده: {request.Type}",
                    cancellationToken).ConfigureAwait(false);
                break;
        }
    }

    private async Task HandleStartAsync(IpcMessage request, CancellationToken cancellationToken)
    {
        // A start request without session parameters is rejected before any state push, so no
        // Starting or Error state is sent.
        if (request.Session is null)
        {
            await SendErrorAsync(
                request.Id,
                "Ipc.MissingSession",
                "پیام شروع بدون تنظیمات Session بود.",
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Starting goes out before the start callback runs, so the client hears it before the Ack
        // or Error reply.
        await PublishStateAsync(TranslationAgentState.Starting, cancellationToken).ConfigureAwait(false);

        var result = await _onStartSession(request.Session, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            // On failure the error reply goes out first and Error follows. The Ack and Ready
            // are not sent.
            await SendErrorAsync(
                request.Id,
                result.Error.Code,
                result.Error.Message,
                cancellationToken).ConfigureAwait(false);
            await PublishStateAsync(TranslationAgentState.Error, cancellationToken).ConfigureAwait(false);
            return;
        }

        await SendAsync(
            new IpcMessage { Type = IpcMessageType.Ack, Id = request.Id },
            cancellationToken).ConfigureAwait(false);
        await PublishStateAsync(TranslationAgentState.Ready, cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleBeginCaptureAsync(IpcMessage request, CancellationToken cancellationToken)
    {
        if (_onBeginCapture is null)
        {
            await SendErrorAsync(request.Id, "Ipc.UnsupportedMessage",
                "این Agent اتصال Capture را پشتیبانی نمی‌کند.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // The process id may be null and is passed on as received.
        var result = await _onBeginCapture(request.ProcessId, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            await SendErrorAsync(request.Id, result.Error.Code, result.Error.Message,
                cancellationToken).ConfigureAwait(false);
            // On both success and failure, the host's current state is pushed after the reply
            // rather than a fixed state.
            await PublishStateAsync(_getState(), cancellationToken).ConfigureAwait(false);
            return;
        }

        await SendAsync(new IpcMessage { Type = IpcMessageType.Ack, Id = request.Id },
            cancellationToken).ConfigureAwait(false);
        await PublishStateAsync(_getState(), cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleWarmUpAsync(IpcMessage request, CancellationToken cancellationToken)
    {
        // A request without a cache batch gets the same unsupported-message error as an agent that
        // has no warm-up callback.
        if (_onWarmUp is null || request.Cache is null)
        {
            await SendErrorAsync(request.Id, "Ipc.UnsupportedMessage",
                "این Agent پیش‌گرم‌کردن Cache را پشتیبانی نمی‌کند.", cancellationToken).ConfigureAwait(false);
            return;
        }

        var result = await _onWarmUp(request.Cache, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            await SendErrorAsync(request.Id, result.Error.Code, result.Error.Message,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        await SendAsync(new IpcMessage { Type = IpcMessageType.Ack, Id = request.Id },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleWarmUpGlossaryAsync(IpcMessage request, CancellationToken cancellationToken)
    {
        // As with the cache, a missing glossary batch and a missing callback give the same error.
        if (_onWarmUpGlossary is null || request.Glossary is null)
        {
            await SendErrorAsync(request.Id, "Ipc.UnsupportedMessage",
                "این Agent واژه‌نامه را پشتیبانی نمی‌کند.", cancellationToken).ConfigureAwait(false);
            return;
        }

        var result = await _onWarmUpGlossary(request.Glossary, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            await SendErrorAsync(request.Id, result.Error.Code, result.Error.Message,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        await SendAsync(new IpcMessage { Type = IpcMessageType.Ack, Id = request.Id },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleNoticeAsync(IpcMessage request, CancellationToken cancellationToken)
    {
        // A missing callback becomes a failure Result in place, so both cases share the single
        // error reply path below.
        var result = _onNotice is null
            ? Result.Failure(new Error("Ipc.UnsupportedMessage", "این Agent پیام نمایشی را پشتیبانی نمی‌کند."))
            : await _onNotice(request.Notice, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            await SendErrorAsync(request.Id, result.Error.Code, result.Error.Message,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        await SendAsync(new IpcMessage { Type = IpcMessageType.Ack, Id = request.Id },
            cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleStyleBriefAsync(IpcMessage request, CancellationToken cancellationToken)
    {
        if (_onStyleBrief is null)
        {
            await SendErrorAsync(request.Id, "Ipc.UnsupportedMessage",
                "این Agent فضا و لحن بازی را پشتیبانی نمی‌کند.", cancellationToken).ConfigureAwait(false);
            return;
        }

        var result = await _onStyleBrief(request.Style, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            await SendErrorAsync(request.Id, result.Error.Code, result.Error.Message,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        await SendAsync(new IpcMessage { Type = IpcMessageType.Ack, Id = request.Id },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Pushes a usage snapshot to the connected UI.</summary>
    public Task<bool> PublishUsageAsync(
        IReadOnlyList<ProviderUsageDto> usage,
        CancellationToken cancellationToken = default) =>
        SendAsync(new IpcMessage { Type = IpcMessageType.UsageReport, Usage = usage }, cancellationToken);

    /// <summary>Sends a batch of glossary terms to the connected UI.</summary>
    public Task<bool> PublishGlossaryFlushAsync(
        GlossaryBatch batch,
        CancellationToken cancellationToken = default) =>
        SendAsync(new IpcMessage { Type = IpcMessageType.GlossaryFlush, Glossary = batch }, cancellationToken);

    /// <summary>Sends a batch of cached translations to the connected UI.</summary>
    public Task<bool> PublishCacheFlushAsync(
        CacheBatch batch,
        CancellationToken cancellationToken = default) =>
        SendAsync(new IpcMessage { Type = IpcMessageType.CacheFlush, Cache = batch }, cancellationToken);

    /// <summary>
    /// Region carries the bounding rectangle of all areas next to the full set. The client uses
    /// Areas when present and otherwise falls back to Region. This method and the three that follow
    /// return Task, which hides SendAsync's success flag.
    /// </summary>
    public Task PublishRegionAsync(CaptureAreas areas, CancellationToken cancellationToken = default) =>
        SendAsync(
        new IpcMessage
        {
            Type = IpcMessageType.RegionSelected,
            Region = areas.Bounding,
            Areas = areas
        },
        cancellationToken);

    /// <summary>
    /// Region and Areas are filled from the active profile as well, but the client's handler for
    /// this type reads only Profiles.
    /// </summary>
    public Task PublishAreaProfilesAsync(AreaProfiles profiles, CancellationToken cancellationToken = default) =>
        SendAsync(
        new IpcMessage
        {
            Type = IpcMessageType.AreaProfilesSelected,
            Profiles = profiles,
            Region = profiles.Active.Areas.Bounding,
            Areas = profiles.Active.Areas
        }, cancellationToken);

    public Task PublishAppearanceAsync(AppearanceSnapshot appearance, CancellationToken cancellationToken = default) =>
        SendAsync(
            new IpcMessage { Type = IpcMessageType.AppearanceSaved, Appearance = appearance },
            cancellationToken);

    /// <summary>
    /// State pushes carry id 0, so the client always raises them as StateChanged events rather than
    /// treating them as replies.
    /// </summary>
    public Task PublishStateAsync(
        TranslationAgentState state,
        CancellationToken cancellationToken = default) =>
        SendAsync(
            new IpcMessage { Type = IpcMessageType.StateChanged, State = state },
            cancellationToken);

    /// <summary>
    /// Error replies echo the request id so the client can fail the matching request. The code and
    /// message come from the callback's Error or from a fixed Ipc code.
    /// </summary>
    private Task<bool> SendErrorAsync(
        long id,
        string code,
        string message,
        CancellationToken cancellationToken) =>
        SendAsync(
            new IpcMessage
            {
                Type = IpcMessageType.Error,
                Id = id,
                ErrorCode = code,
                ErrorMessage = message
            },
            cancellationToken);

    /// <summary>
    /// Returns false without writing when no client is connected, and also when the write hits a
    /// broken or disposed pipe. A vanished client therefore becomes false rather than an exception,
    /// while cancellation still propagates.
    /// </summary>
    private async Task<bool> SendAsync(IpcMessage message, CancellationToken cancellationToken)
    {
        if (_pipe is not { IsConnected: true })
            return false;

        // WaitAsync sits outside the try block: if it is cancelled, the gate was never taken and
        // Release must not run.
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await IpcChannel.WriteAsync(_pipe, message, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// The first call closes the current stream and disposes the gate; later calls return at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        if (_pipe is not null)
        {
            await _pipe.DisposeAsync().ConfigureAwait(false);
            _pipe = null;
        }

        _writeGate.Dispose();
    }
}
