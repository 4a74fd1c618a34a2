/*
 * Runs the real TranslationIpcServer and TranslationIpcClient over the fixed named pipe to check
 * requests, replies, state pushes and disconnection. Agent stands in for the agent host: it starts
 * the server with handlers that record what arrives and keep a State value, and Connected
 * completes once the server reports a client. ConnectAsync pairs a client with an unbounded
 * channel fed by StateChanged, and NextAsync reads the next item within a five-second limit, so a
 * missing push fails the test instead of hanging it. The collection keeps these tests from opening
 * the pipe at the same time.
 */
using System.IO.Pipes;
using System.Threading.Channels;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationIpc;

namespace GalteNo.Tests.Ipc;

/// <summary>The pipe name is fixed, so every test that opens it runs in this one collection.</summary>
[CollectionDefinition(Name)]
public sealed class TranslationPipeCollection
{
    /// <summary>
    /// The same name is used by the definition attribute and by each class that joins the
    /// collection.
    /// </summary>
    public const string Name = "TranslationPipe";
}

[Collection(TranslationPipeCollection.Name)]
public sealed class TranslationIpcTests
{
    /// <summary>
    /// Upper bound for every connect, accept and push wait in this class.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>The real server with handlers that act as the agent host does.</summary>
    private sealed class Agent : IAsyncDisposable
    {
        public SessionParameters? Session { get; private set; }
        public List<CacheBatch> Cache { get; } = [];
        public List<GlossaryBatch> Glossary { get; } = [];
        public TranslationAgentState State { get; private set; } = TranslationAgentState.Stopped;
        public TranslationIpcServer Server { get; }
        public Task Running { get; }
        public Task Connected => _connected.Task;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the
        /// server's ClientConnected handler.
        /// </summary>
        private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Agent(Error? startFailure = null)
        {
            Server = new TranslationIpcServer(
                (parameters, _) =>
                {
                    // A given startFailure makes the start handler refuse without recording the
                    // session or changing State.
                    if (startFailure is not null)
                        return Task.FromResult(Result.Failure(startFailure));
                    Session = parameters;
                    State = TranslationAgentState.Ready;
                    return Task.FromResult(Result.Success());
                },
                _ =>
                {
                    // The stop handler only resets the value that the server reads back through
                    // the state delegate.
                    State = TranslationAgentState.Stopped;
                    return Task.CompletedTask;
                },
                () => State,
                onWarmUp: (batch, _) =>
                {
                    Cache.Add(batch);
                    return Task.FromResult(Result.Success());
                },
                onWarmUpGlossary: (batch, _) =>
                {
                    Glossary.Add(batch);
                    return Task.FromResult(Result.Success());
                });
            // TrySetResult lets a later connection event pass silently, where SetResult would
            // throw.
            Server.ClientConnected += (_, _) => _connected.TrySetResult();
            // The server loop starts at construction, so a client can connect as soon as the Agent
            // exists; Running lets a test wait for that loop to end.
            Running = Server.RunAsync();
        }

        public ValueTask DisposeAsync() => Server.DisposeAsync();
    }

    private static async Task<(TranslationIpcClient Client, ChannelReader<TranslationAgentState> States)> ConnectAsync()
    {
        var client = new TranslationIpcClient();
        var states = Channel.CreateUnbounded<TranslationAgentState>();
        // Subscribed before connecting, so every state push is queued in the order it arrives.
        client.StateChanged += (_, state) => states.Writer.TryWrite(state);
        var connected = await client.ConnectAsync(Wait);
        // The error code, if there is one, becomes the assertion's message.
        Assert.True(connected.IsSuccess, connected.IsFailure ? connected.Error.Code : null);
        return (client, states.Reader);
    }

    /// <summary>
    /// ReadAsync has no timeout of its own; WaitAsync throws TimeoutException once Wait has passed.
    /// </summary>
    private static Task<T> NextAsync<T>(ChannelReader<T> reader) => reader.ReadAsync().AsTask().WaitAsync(Wait);

    [Fact]
    public async Task StartSession_IsAckedAndPushesStartingThenReady_WithEveryParameterCarried()
    {
        await using var agent = new Agent();
        var (client, states) = await ConnectAsync();
        // Using declarations dispose in reverse order, so the client goes before the agent.
        await using var _ = client;
        var region = new NormalizedCaptureRegion(0.1, 0.6, 0.8, 0.3) { Name = "subtitles" };
        var areas = CaptureAreas.Create([region], [new NormalizedCaptureRegion(0.2, 0.7, 0.1, 0.1) { Disabled = true }]);
        // Every optional part gets a non-default value, so any field dropped on the way fails the
        // comparison below.
        var parameters = SessionParameters.CreateDefault(42) with
        {
            CaptureRegion = region,
            CaptureAreas = areas,
            AreaProfiles = AreaProfiles.Create([new AreaProfile("a", CaptureAreas.Whole), new AreaProfile("b", areas)], 1),
            Providers = [new ProviderChoice(TranslationProviderKind.Gemini, "key", "model", "https://example.invalid")],
            TextAlignment = 2,
        };

        var started = await client.StartSessionAsync(parameters);

        // This is only the request's acknowledgement; the state pushes arrive separately on the
        // channel, Starting first and then Ready.
        Assert.True(started.IsSuccess);
        Assert.Equal(TranslationAgentState.Starting, await NextAsync(states));
        Assert.Equal(TranslationAgentState.Ready, await NextAsync(states));
        var got = agent.Session!;
        // The record comparison covers the plain fields, while the three collection-holding
        // members are blanked on both sides and compared by content below.
        Assert.Equal(parameters with { CaptureAreas = null, AreaProfiles = null, Providers = null },
            got with { CaptureAreas = null, AreaProfiles = null, Providers = null });
        Assert.Equal(areas.Includes, got.CaptureAreas!.Includes);
        Assert.Equal(areas.Excludes, got.CaptureAreas.Excludes);
        Assert.Equal(1, got.AreaProfiles!.ActiveIndex);
        Assert.Equal(areas.Includes, got.AreaProfiles.Active.Areas.Includes);
        Assert.Equal(parameters.Providers, got.Providers);
        var state = await client.GetStateAsync();
        Assert.Equal(TranslationAgentState.Ready, state.Value);
    }

    [Fact]
    public async Task StartSession_Refused_RepliesTheHandlersErrorAndPushesError()
    {
        await using var agent = new Agent(new Error("Agent.EngineFailed", "no engine"));
        var (client, states) = await ConnectAsync();
        await using var _ = client;

        var started = await client.StartSessionAsync(SessionParameters.CreateDefault(1));

        // The handler's Error comes back unchanged, code and message, and the pushed states end
        // with Error rather than Ready.
        Assert.Equal("Agent.EngineFailed", started.Error.Code);
        Assert.Equal("no engine", started.Error.Message);
        Assert.Equal(TranslationAgentState.Starting, await NextAsync(states));
        Assert.Equal(TranslationAgentState.Error, await NextAsync(states));
    }

    [Fact]
    public async Task WarmUp_DeliversCacheAndGlossary()
    {
        await using var agent = new Agent();
        var (client, _) = await ConnectAsync();
        await using var __ = client;
        // The warm-up follows a started session, and both batches name the session's content id
        // 42.
        Assert.True((await client.StartSessionAsync(SessionParameters.CreateDefault(42))).IsSuccess);
        var now = new DateTime(2025, 3, 1, 12, 30, 0, DateTimeKind.Utc);
        var cache = new CacheBatch(42, "eng", "fas",
            [new CacheEntryDto("h1", "Hello", "سلام", "google-free", now, now.AddHours(1), 3, 2)]);
        var glossary = new GlossaryBatch(42, [new GlossaryEntryDto("Geralt", "گرالت", 0, true, 5, now, false)]);

        var cacheTaken = await client.WarmUpCacheAsync(cache);
        var glossaryTaken = await client.WarmUpGlossaryAsync(glossary);

        Assert.True(cacheTaken.IsSuccess);
        Assert.True(glossaryTaken.IsSuccess);
        // Single also fails if a batch was delivered twice.
        Assert.Equal(cache.Entries, Assert.Single(agent.Cache).Entries);
        Assert.Equal(glossary.Entries, Assert.Single(agent.Glossary).Entries);
    }

    [Fact]
    public async Task Pushes_ReachTheClientEvents()
    {
        await using var agent = new Agent();
        var (client, _) = await ConnectAsync();
        await using var __ = client;
        var profiles = Channel.CreateUnbounded<AreaProfiles>();
        var regions = Channel.CreateUnbounded<CaptureAreas>();
        var looks = Channel.CreateUnbounded<AppearanceSnapshot>();
        var flushes = Channel.CreateUnbounded<CacheBatch>();
        var usage = Channel.CreateUnbounded<IReadOnlyList<ProviderUsageDto>>();
        client.AreaProfilesSelected += (_, p) => profiles.Writer.TryWrite(p);
        client.RegionSelected += (_, r) => regions.Writer.TryWrite(r);
        client.AppearanceSaved += (_, a) => looks.Writer.TryWrite(a);
        client.CacheFlushed += (_, c) => flushes.Writer.TryWrite(c);
        client.UsageReported += (_, u) => usage.Writer.TryWrite(u);
        // The client's connect can finish before the server's accept does; a push sent before that is dropped.
        await agent.Connected.WaitAsync(Wait);
        var areas = CaptureAreas.Create([new NormalizedCaptureRegion(0, 0.5, 1, 0.5)], []);
        var sent = AreaProfiles.Create([new AreaProfile("menu", CaptureAreas.Whole), new AreaProfile("talk", areas)], 1);

        // Each publish feeds a different client event, and each channel is read separately below,
        // so the order between kinds does not matter.
        await agent.Server.PublishAreaProfilesAsync(sent);
        await agent.Server.PublishRegionAsync(areas);
        await agent.Server.PublishAppearanceAsync(new AppearanceSnapshot(28, 0x80000000, 1.25));
        await agent.Server.PublishCacheFlushAsync(new CacheBatch(42, "eng", "fas", []));
        await agent.Server.PublishUsageAsync([new ProviderUsageDto("gemini", 3, 1200, 400)]);

        var gotProfiles = await NextAsync(profiles.Reader);
        // Both profile names and the active index survive the trip: the active profile, at index
        // 1, carries the talk areas.
        Assert.Equal(["menu", "talk"], gotProfiles.Items.Select(p => p.Name));
        Assert.Equal(areas.Includes, gotProfiles.Active.Areas.Includes);
        Assert.Equal(areas.Includes, (await NextAsync(regions.Reader)).Includes);
        Assert.Equal(new AppearanceSnapshot(28, 0x80000000, 1.25), await NextAsync(looks.Reader));
        Assert.Equal(42, (await NextAsync(flushes.Reader)).ContentId);
        Assert.Equal(new ProviderUsageDto("gemini", 3, 1200, 400), Assert.Single(await NextAsync(usage.Reader)));
    }

    [Fact]
    public async Task StopSession_IsAcked_PushesStopped_AndEndsTheServer()
    {
        await using var agent = new Agent();
        var (client, states) = await ConnectAsync();
        await using var _ = client;
        var disconnected = new TaskCompletionSource();
        client.Disconnected += (_, _) => disconnected.TrySetResult();
        Assert.True((await client.StartSessionAsync(SessionParameters.CreateDefault(42))).IsSuccess);

        var stopped = await client.StopSessionAsync();

        Assert.True(stopped.IsSuccess);
        // The three pushes are read in order, and Stopped follows the stop acknowledgement.
        Assert.Equal([TranslationAgentState.Starting, TranslationAgentState.Ready, TranslationAgentState.Stopped],
            [await NextAsync(states), await NextAsync(states), await NextAsync(states)]);
        // After a stop the server loop ends on its own, and Running must complete within Wait;
        // once the agent is disposed, the client must report Disconnected.
        await agent.Running.WaitAsync(Wait);
        await agent.DisposeAsync();
        await disconnected.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task MalformedFrame_EndsTheConnection_SoLaterRequestsFailInsteadOfHanging()
    {
        // A raw pipe server takes the real server's place, so the test can write arbitrary bytes
        // to the client.
        await using var server = new NamedPipeServerStream(TranslationIpcNames.PipeName, PipeDirection.InOut,
            TranslationIpcNames.MaxServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = server.WaitForConnectionAsync();
        var (client, _) = await ConnectAsync();
        await using var __ = client;
        await accepted.WaitAsync(Wait);
        var disconnected = new TaskCompletionSource();
        client.Disconnected += (_, _) => disconnected.TrySetResult();

        // Four zero bytes make the zero-length header that IpcChannelTests expects to be rejected,
        // so the client should drop the connection.
        await server.WriteAsync(new byte[4]);
        await disconnected.Task.WaitAsync(Wait);
        // The request must come back with NotConnected, and the WaitAsync limit turns a hang into
        // a failure.
        var state = await client.GetStateAsync().WaitAsync(Wait);

        Assert.Equal(IpcErrors.NotConnected, state.Error);
    }

    [Fact]
    public async Task Connect_WithNoServer_TimesOut()
    {
        await using var client = new TranslationIpcClient();

        // No server is listening, so the connect runs out its 300 ms and reports ConnectTimeout
        // rather than throwing.
        var connected = await client.ConnectAsync(TimeSpan.FromMilliseconds(300));

        Assert.Equal(IpcErrors.ConnectTimeout, connected.Error);
        Assert.False(client.IsConnected);
    }
}
