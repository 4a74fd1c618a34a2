/*
 * Checks the glossary store's in-memory rules and its flusher. The rules covered are which rows a
 * preload keeps, that lookups ignore case and padding, that the first translation of a term wins,
 * and that only added or touched rows are marked for sending. The flusher drains the store's dirty
 * rows into a send delegate for one content id and puts them back when the send throws or returns
 * false.
 */
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Translation;
using GalteNo.TranslationIpc;

namespace GalteNo.Tests.Agent;

public class GlossaryStoreTests
{
    /// <summary>
    /// Builds an entry with a non-empty default translation, so a row is only blank when a test
    /// passes an empty term or translation.
    /// </summary>
    private static GlossaryEntry Entry(string term, string translation = "ت", GlossaryKind kind = GlossaryKind.Name) =>
        new(term, translation, kind, false, 0, DateTime.UtcNow);

    [Fact]
    public void Preloaded_rows_are_held_but_not_sent_back_and_blank_rows_are_dropped()
    {
        var store = new GlossaryStore();

        // Of the four rows, the blank term " " and the empty translation for "Lordaeron" are
        // dropped, leaving 2. The kept rows are not dirty, and "arthas" still finds "Arthas".
        Assert.Equal(2, store.Preload([Entry("Arthas"), Entry(" "), Entry("Lordaeron", ""), Entry("Jaina")]));
        Assert.Equal((2, 0), (store.Count, store.DirtyCount));
        Assert.True(store.Index.TryGet("arthas", out _));
    }

    [Fact]
    public void The_first_author_keeps_a_term_and_only_new_or_used_rows_are_dirty()
    {
        var store = new GlossaryStore();
        store.Preload([Entry("Arthas", "آرتاس")]);

        // "  ARTHAS " matches the preloaded term once trimmed and case-folded, so Add refuses it
        // and "آرتاس" stays.
        Assert.False(store.Add(Entry("  ARTHAS ", "ارتاس")));
        Assert.True(store.Add(Entry("Jaina")));
        // Touching the preloaded row makes it dirty and raises its Uses to 1. TakeDirty then
        // returns both rows and clears the dirty set.
        store.Touch([Entry("arthas")]);

        var dirty = store.TakeDirty(10);
        Assert.Equal(["Arthas", "Jaina"], dirty.Select(e => e.Term).Order());
        Assert.Equal(("آرتاس", 1), dirty.Where(e => e.Term == "Arthas").Select(e => (e.Translation, e.Uses)).Single());
        Assert.Equal(0, store.DirtyCount);
    }

    [Fact]
    public async Task A_flush_sends_the_kind_as_its_number_and_requeues_refused_or_failed_rows()
    {
        var store = new GlossaryStore();
        store.Add(Entry("Lordaeron", kind: GlossaryKind.Interface));
        var sent = new List<GlossaryBatch>();
        var accept = false;
        var fail = true;
        // The delegate first throws, then refuses, then accepts. The row must stay dirty until the
        // accepting call.
        await using var flusher = new GlossaryFlusher(store, 7, (batch, _) =>
        {
            if (fail) throw new IOException("pipe broken");
            sent.Add(batch);
            return Task.FromResult(accept);
        });

        await Assert.ThrowsAsync<IOException>(() => flusher.FlushAsync());
        Assert.Equal(1, store.DirtyCount);
        fail = false;
        Assert.False(await flusher.FlushAsync());
        Assert.Equal(1, store.DirtyCount);
        accept = true;
        Assert.True(await flusher.FlushAsync());

        // sent[0] is the refused batch, because the throwing call never reached sent.Add. The
        // accepted batch carries content id 7 and GlossaryKind.Interface as the number 1.
        Assert.Equal((7, 1), (sent[1].ContentId, Assert.Single(sent[1].Entries).Kind));
        Assert.Equal(0, store.DirtyCount);
    }
}
