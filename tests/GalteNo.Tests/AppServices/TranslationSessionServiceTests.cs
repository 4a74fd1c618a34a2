/*
 * Each test writes a shell script at the agent executable path, runs a launcher service against it
 * and deletes the script again through AgentStandIn. The session test also hosts a
 * TranslationIpcServer whose callbacks record what the launcher sends. It then plays out the
 * game's life through publish calls and marker files. The other tests read the agent's one-shot
 * output back through the asker and settings services. WriteScript sets Unix file modes, so these
 * tests need a Unix-like host.
 */
using System.Collections.Concurrent;
using GalteNo.AppServices;
using GalteNo.Common.Layout;
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Translation;
using GalteNo.Storage;
using GalteNo.TranslationIpc;

namespace GalteNo.Tests.AppServices;

/// <summary>
/// The launcher's side of the agent link. The agent itself is a WPF program that does not run
/// here, so its executable is a shell script in the agent's place: in <c>--serve</c> mode it waits
/// until the test's <see cref="TranslationIpcServer"/> is told to stop; in the one-shot modes it
/// prints what the real agent prints, built from what it was given.
/// </summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class TranslationSessionServiceTests
{
    /// <summary>
    /// --serve loops until a file named after the script plus .stop appears, then removes it.
    /// --prepare-game prints a usage line, then a base64 of its arguments and three environment
    /// values joined by pipes. --translate echoes its third argument as the provider and its second
    /// prefixed with [fa].
    /// </summary>
    private const string AgentScript = """
        #!/bin/sh
        case "$1" in
          --serve) while [ ! -e "$0.stop" ]; do sleep 0.05; done; rm -f "$0.stop" ;;
          --prepare-game)
            echo "usage : 2 150 600"
            printf 'result-b64 : %s\n' "$(printf '%s|%s|%s|%s' "$*" "$LORVEDEX_TRANSLATE_API_KEY" "$LORVEDEX_PREPARE_SYSTEM" "$LORVEDEX_PREPARE_QUESTION" | base64 -w0)" ;;
          --translate) echo "provider       : $3"; echo "result  : [fa] $2" ;;
        esac
        """;

    [Fact]
    public async Task Playing_translated_runs_the_agent_on_the_games_set_up_and_ends_with_the_game()
    {
        await using var app = await AppHost.StartAsync();
        using var agent = StandIn(AgentScript);
        var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "Game")).FullName;
        var game = Path.Combine(folder, "game.exe");
        WriteScript(game, "#!/bin/sh\nwhile [ ! -e quit ]; do sleep 0.05; done\n");
        await app.Get<IInstalledGameRepository>().UpsertAsync(
            new InstalledGame(42, "Game", folder, game, folder, "v1.0", "Game [v1.0]", DateTime.UtcNow));
        await app.Get<IGameTranslationProfileRepository>().UpsertAsync(GameTranslationProfile.CreateDefault(42)
            with { Atmosphere = new GameAtmosphere("A quiet town.", "Plain, warm speech.", true, DateTime.UtcNow) });
        // One cache row and one glossary term are seeded so that each warm-up callback receives
        // exactly one batch to record.
        await app.Get<ITranslationCacheRepository>().UpsertRangeAsync([new CachedTranslation(42, "eng", "fas", "h1", "Hello",
            "سلام", TranslationCacheOrigin.Local, DateTime.UtcNow, DateTime.UtcNow, TranslationProviders.GoogleFreeId, 3)]);
        await app.Get<IGameGlossaryRepository>().SaveByUserAsync(42, "Ada", "آدا", GlossaryKind.Name);

        SessionParameters? session = null;
        int? capturedProcess = null;
        // A concurrent queue because the server callbacks may run off the test thread. The
        // asserted order shows the cache warm-up arriving before the glossary warm-up.
        var warmed = new ConcurrentQueue<string>();
        // The second callback writes the .stop marker so the serving script exits. The others
        // capture the session parameters, the captured process id and the first entry of each
        // warm-up batch.
        await using var server = new TranslationIpcServer(
            (parameters, _) => { session = parameters; return Task.FromResult(Result.Success()); },
            _ => { File.WriteAllText(agent.Path + ".stop", string.Empty); return Task.CompletedTask; },
            () => TranslationAgentState.Ready,
            onBeginCapture: (pid, _) => { capturedProcess = pid; return Task.FromResult(Result.Success()); },
            onWarmUp: (batch, _) => { warmed.Enqueue(batch.Entries[0].Source); return Task.FromResult(Result.Success()); },
            onWarmUpGlossary: (batch, _) => { warmed.Enqueue(batch.Entries[0].Term); return Task.FromResult(Result.Success()); });
        // The server loop is started without awaiting so it can answer while StartAsync talks to
        // it, and it is awaited only at the end.
        var serving = server.RunAsync();
        var sessions = app.Get<ITranslationSessionService>();

        Assert.True((await sessions.StartAsync(42)).IsSuccess);

        Assert.Equal(42, session!.ContentId);
        Assert.Equal("Plain, warm speech.", session.StyleBrief);
        Assert.Equal(new[] { "Hello", "Ada" }, warmed);
        // Without a capture area the session waits for the player, which is the state the region
        // publish below moves on from.
        Assert.Equal(TranslationSessionStatus.WaitingForPlayer, sessions.Status);
        Assert.True(app.Get<GalteNo.AppServices.IPlaySessionService>().GetRunningContentIds().Contains(42));
        Assert.NotNull(capturedProcess);

        // The player draws the area in the overlay; it is kept for the next session.
        await server.PublishRegionAsync(CaptureAreas.FromSingle(new NormalizedCaptureRegion(0.1, 0.7, 0.8, 0.2)));
        // Status changes arrive over the pipe asynchronously, so the test polls instead of
        // asserting at once.
        await AppHost.WaitUntilAsync(() => sessions.Status == TranslationSessionStatus.Active);
        Assert.True(await app.Get<IGameTranslationProfileService>().HasSavedRegionAsync(42));

        await server.PublishAppearanceAsync(new AppearanceSnapshot(40, 0x80000000, 1.25));
        // The first value of the appearance snapshot, 40, is expected to be saved as the font
        // size. .Result is used because the condition passed to WaitUntilAsync is synchronous.
        await AppHost.WaitUntilAsync(() => app.Get<ITranslationSettingsRepository>().GetAsync().Result.FontSizePx == 40);

        // The game exits: the launcher stops the agent, which ends the pipe session.
        File.WriteAllText(Path.Combine(folder, "quit"), string.Empty);
        await AppHost.WaitUntilAsync(() => sessions.Status == TranslationSessionStatus.Idle);
        // WaitAsync throws a TimeoutException if the server loop has not finished within 10
        // seconds of the game ending.
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(sessions.ActiveContentId);
    }

    [Fact]
    public async Task Atmosphere_question_goes_to_the_agent_in_the_environment_and_the_answer_is_read_back()
    {
        await using var app = await AppHost.StartAsync();
        using var agent = StandIn(AgentScript);
        var asker = app.Get<IAtmosphereAsker>();

        // The provider kind, key, model and base URL go in. The asserted text shows the key
        // travelling through the environment while the rest become command-line flags.
        var answer = await asker.AskAsync(
            new ProviderChoice(TranslationProviderKind.Gemini, "key-1", "gemini-2.5-flash", "https://models.test/v1beta"),
            "You describe games.", "What is Ada's town like?", CancellationToken.None);

        Assert.True(answer.IsSuccess);
        Assert.Equal(
            "--prepare-game --provider gemini --model gemini-2.5-flash --base-url https://models.test/v1beta|key-1|You describe games.|What is Ada's town like?",
            answer.Value.Text);
        // The three numbers on the script's usage line are read back as requests, tokens and
        // characters.
        Assert.Equal((2, 150L, 600L), (answer.Value.Requests, answer.Value.Tokens, answer.Value.Characters));
    }

    [Fact]
    public async Task An_agent_that_prints_no_answer_gives_its_own_error()
    {
        await using var app = await AppHost.StartAsync();
        // This script prints only a result line, to stderr, and exits with 1. The expected error
        // shows that line split at the dash into a code and a message.
        using var agent = StandIn("#!/bin/sh\necho 'result  : Translation.KeyMissing - no key' >&2\nexit 1\n");

        var answer = await app.Get<IAtmosphereAsker>().AskAsync(
            new ProviderChoice(TranslationProviderKind.OpenAi, "", "gpt-4o-mini", ""), "s", "q", CancellationToken.None);

        Assert.Equal("Translation.KeyMissing", answer.Error.Code);
        Assert.Equal("no key", answer.Error.Message);
    }

    [Fact]
    public async Task Provider_test_translates_a_line_through_the_agent()
    {
        await using var app = await AppHost.StartAsync();
        using var agent = StandIn(AgentScript);
        // Only the provider and key are changed from the defaults. The expected value shows the
        // line sent for the test comes back through the --translate branch.
        var settings = TranslationSettings.Default with { Provider = TranslationProviderKind.OpenAi, ApiKey = "k" };

        var tested = await app.Get<ITranslationSettingsService>().TestProviderAsync(settings);

        Assert.Equal("[fa] Hello, traveller.", tested.Value);
    }

    /// <summary>The script in the agent's place for one test; removed again on dispose.</summary>
    private static AgentStandIn StandIn(string script)
    {
        // AppLayout.AgentExecutable is one fixed path, so a test's script replaces whatever an
        // earlier one left there.
        WriteScript(AppLayout.AgentExecutable, script);
        return new AgentStandIn(AppLayout.AgentExecutable);
    }

    internal static void WriteScript(string path, string script)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Line endings are forced to \n because a carriage return after the shebang would make the
        // interpreter path wrong. The owner read, write and execute mode lets the launcher start
        // the file.
        File.WriteAllText(path, script.ReplaceLineEndings("\n"));
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private sealed record AgentStandIn(string Path) : IDisposable
    {
        /// <summary>
        /// Deleting the script on dispose keeps one test's agent from being picked up by the next.
        /// </summary>
        public void Dispose() => File.Delete(Path);
    }
}
