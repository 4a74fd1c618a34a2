/*
 * Tests the caching wrapper around a translation provider and the in-memory LRU cache behind it.
 * The cache key carries the provider, so switching providers misses, and failures are never
 * stored. Batches translate each distinct uncached text once. The CacheFlusher sends dirty entries
 * grouped by target language and keeps them dirty until a send is accepted, including when the
 * send throws or runs from its timer.
 */
using GalteNo.Common.Results;
using GalteNo.TranslationAgent.Translation;
using GalteNo.TranslationIpc;

namespace GalteNo.Tests.Agent;

public class TranslationCacheTests
{
    /// <summary>Translates by prefixing its id, counting each text it is asked for; "fail" fails.</summary>
    private sealed class CountingProvider(string id) : ITranslationProvider
    {
        /// <summary>
        /// Asked records every text that reached the provider, so the tests can count cache misses.
        /// </summary>
        public List<string> Asked { get; } = new();

        public string ProviderId => id;

        public Task<Result<string>> TranslateAsync(string sourceText, string fromLanguage, string toLanguage, CancellationToken cancellationToken = default)
        {
            Asked.Add(sourceText);
            return Task.FromResult(sourceText == "fail"
                ? Result.Failure<string>(TranslationErrors.ServiceFailed)
                : Result.Success($"{id}:{sourceText}"));
        }
    }

    [Fact]
    public async Task A_translated_line_is_served_from_the_cache_until_the_provider_changes()
    {
        // The argument is the cache's capacity in entries.
        var cache = new InMemoryTranslationCache(10);
        var inner = new CountingProvider("a");
        using var caching = new CachingTranslationProvider(inner, cache, contentId: 7);

        Assert.Equal("a:Hello", (await caching.TranslateAsync("Hello", "en", "fa")).Value);
        Assert.Equal("a:Hello", (await caching.TranslateAsync("Hello", "en", "fa")).Value);
        // The first call misses and asks the provider, and the second is a hit, so the provider
        // was asked once.
        Assert.Equal((1L, 1L, 1), (cache.Hits, cache.Misses, inner.Asked.Count));

        // The key carries the provider, so a new one translates afresh; a failure is not kept.
        caching.SwitchInner(new CountingProvider("b"));
        Assert.Equal("b:Hello", (await caching.TranslateAsync("Hello", "en", "fa")).Value);
        Assert.True((await caching.TranslateAsync("fail", "en", "fa")).IsFailure);
        // The two stored entries are "a:Hello" and "b:Hello", and the failed "fail" adds nothing.
        Assert.Equal(2, cache.Count);
    }

    [Fact]
    public async Task A_batch_asks_once_per_distinct_uncached_text_and_keeps_the_order()
    {
        var cache = new InMemoryTranslationCache(10);
        var inner = new CountingProvider("a");
        using var caching = new CachingTranslationProvider(inner, cache, contentId: 7);
        await caching.TranslateAsync("One", "en", "fa");

        // "One" is cached from the call above, "Two" appears twice but is asked once, and the
        // blank " " comes back as an empty string without reaching the provider.
        var results = await caching.TranslateBatchAsync(["Two", "One", " ", "Two"], "en", "fa");

        Assert.Equal(["a:Two", "a:One", "", "a:Two"], results.Select(r => r.Value));
        // "One" comes from the single call before the batch, and "Two" from the batch.
        Assert.Equal(["One", "Two"], inner.Asked);
    }

    [Fact]
    public void The_least_recently_used_entry_is_evicted_and_preloads_are_not_sent_back()
    {
        // With room for two entries, the third Set must evict one.
        var cache = new InMemoryTranslationCache(2);
        var (a, b, c) = (Key("a"), Key("b"), Key("c"));
        // A preloaded record counts as stored but not as changed, so it is never flushed back.
        Assert.Equal(1, cache.Preload([new CacheRecord(a, "a", "A", DateTime.UtcNow, DateTime.UtcNow, 3)]));
        Assert.Equal(0, cache.DirtyCount);

        cache.Set(b, "B");
        // Reading a makes b the least recently used, so setting c evicts b.
        cache.TryGet(a, out _);
        cache.Set(c, "C");

        Assert.True(cache.TryGet(a, out _));
        Assert.False(cache.TryGet(b, out _));
        // With a and c filling both slots, this preload of b adds nothing.
        Assert.Equal(0, cache.Preload([new CacheRecord(b, "b", "B", DateTime.UtcNow, DateTime.UtcNow, 1)]));
    }

    [Fact]
    public async Task A_flush_sends_changed_entries_by_game_and_languages_and_keeps_them_when_refused()
    {
        var cache = new InMemoryTranslationCache(10);
        cache.Set(Key("a"), "A", "a");
        cache.Set(Key("b", target: "de"), "B", "b");
        var sent = new List<CacheBatch>();
        var accept = false;
        await using var flusher = new CacheFlusher(cache, (batch, _) =>
        {
            sent.Add(batch);
            return Task.FromResult(accept);
        });

        // A refused batch leaves both entries dirty for the next flush.
        Assert.False(await flusher.FlushAsync());
        Assert.Equal(2, cache.DirtyCount);

        accept = true;
        sent.Clear();
        Assert.True(await flusher.FlushAsync());
        // The two entries differ only in target language, so they travel in two batches, "fa" and
        // "de".
        Assert.Equal(["fa", "de"], sent.Select(b => b.TargetLanguage).Order().Reverse());
        var entry = Assert.Single(sent.Single(b => b.TargetLanguage == "fa").Entries);
        // The provider "p" and content id 7 come from the key built by Key.
        Assert.Equal(("a", "A", "p", 7), (entry.Source, entry.Translation, entry.Provider, sent[0].ContentId));
        // Flushed counts accepted entries, here 2 across the two batches.
        Assert.Equal((0, 2L), (cache.DirtyCount, flusher.Flushed));
    }

    [Fact]
    public async Task A_send_that_throws_keeps_the_entries_and_the_timer_keeps_flushing()
    {
        var cache = new InMemoryTranslationCache(10);
        cache.Set(Key("a"), "A", "a");
        var calls = 0;
        await using var flusher = new CacheFlusher(cache, (_, _) =>
            ++calls <= 2 ? throw new IOException("pipe broken") : Task.FromResult(true), TimeSpan.FromMilliseconds(20));

        await Assert.ThrowsAsync<IOException>(() => flusher.FlushAsync());
        Assert.Equal(1, cache.DirtyCount);

        flusher.Start();
        // Polls for up to 250 × 20 ms, about 5 s, until a timer flush lands.
        for (var i = 0; i < 250 && flusher.Flushed == 0; i++) await Task.Delay(20);
        Assert.Equal((0, 1L), (cache.DirtyCount, flusher.Flushed));
    }

    /// <summary>
    /// Every key uses content 7, source "en" and provider "p", so keys differ only by target and
    /// text.
    /// </summary>
    private static TranslationCacheKey Key(string text, string target = "fa") => TranslationCacheKey.For(7, "en", target, "p", text);
}
