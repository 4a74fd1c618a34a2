/*
 * Checks that usage, glossary and cache flushes published by the translation IPC server are stored
 * in their repositories. Only the agent controller is resolved and no screen opens the services. A
 * shell script stands in for the agent executable and runs until the server's stop handler tells
 * it to quit.
 */
using GalteNo.Common.Layout;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.Installation.Translation;
using GalteNo.Storage;
using GalteNo.TranslationIpc;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class AgentFlushTests
{
    [Fact]
    public async Task What_the_agent_flushes_is_stored_without_any_screen_having_opened_the_services()
    {
        await using var app = await AppHost.StartAsync();
        // The script loops until a file named after itself plus ".stop" appears, then deletes that
        // file and exits.
        TranslationSessionServiceTests.WriteScript(AppLayout.AgentExecutable,
            "#!/bin/sh\nwhile [ ! -e \"$0.stop\" ]; do sleep 0.05; done; rm -f \"$0.stop\"\n");
        // The first delegate answers every request with success, the second writes the stop file
        // so the script exits, and the third always reports Ready.
        await using var server = new TranslationIpcServer(
            (_, _) => Task.FromResult(Result.Success()),
            _ => { File.WriteAllText(AppLayout.AgentExecutable + ".stop", ""); return Task.CompletedTask; },
            () => TranslationAgentState.Ready);
        var serving = server.RunAsync();
        var agent = app.Get<ITranslationAgentController>();
        var now = DateTime.UtcNow;

        Assert.True((await agent.StartAsync(42, TranslationSettings.Default)).IsSuccess);
        await server.PublishUsageAsync([new ProviderUsageDto("gemini", 2, 150, 600)]);
        await server.PublishGlossaryFlushAsync(new GlossaryBatch(42, [new GlossaryEntryDto("Ada", "آدا", 0, false, 3, now, false)]));
        await server.PublishCacheFlushAsync(new CacheBatch(42, "eng", "fas", [new CacheEntryDto("h1", "Hello", "سلام", "gemini", now, now, 1, 0)]));

        // Flushes are stored in the background, so each repository is polled. The .Result calls
        // block inside the condition, which WaitUntilAsync expects to be synchronous.
        await AppHost.WaitUntilAsync(() => app.Get<ITranslationCacheRepository>().CountForContentAsync(42).Result == 1);
        await AppHost.WaitUntilAsync(() => app.Get<IGameGlossaryRepository>().ListAsync(42, 10).Result.Count == 1);
        var usage = app.Get<IProviderUsageRepository>();
        // Usage is kept per month under a "yyyy-MM" key taken from the current UTC time.
        await AppHost.WaitUntilAsync(() => usage.ForMonthAsync(now.ToString("yyyy-MM")).Result.Any(u => u.ProviderId == "gemini" && u.Tokens == 150));
        await agent.StopAsync();
        // Stopping the agent ends the server's run loop; the timeout stops the test from hanging
        // if it does not end.
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
        File.Delete(AppLayout.AgentExecutable);
    }
}
