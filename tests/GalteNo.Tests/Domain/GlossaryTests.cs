/*
 * Covers the glossary pieces: the extractor that proposes interface labels and names from a game
 * line, the index that finds known terms in text, and the export format with its guarded import.
 * It also covers the similarity ratio. Each test feeds strings in and compares a compact joined
 * form of the results.
 */
using GalteNo.Domain.Translation;

namespace GalteNo.Tests.Domain;

public class GlossaryExtractorTests
{
    /// <summary>
    /// Per the expected values, short label-like lines come back whole as Interface terms. Inside
    /// sentences, capitalised words become Name terms, joined through "of" and listed once.
    /// Placeholder lines, plain sentence openers, all-caps text and contractions yield nothing.
    /// </summary>
    [Theory]
    [InlineData("Inventory:", "Interface:Inventory")]
    [InlineData("Game of Life", "Interface:Game of Life")]
    [InlineData("Level 2", "Interface:Level 2")]
    [InlineData("of Life", "Name:Life")]
    [InlineData("Yes", "")]
    [InlineData("   ", "")]
    [InlineData("Press {0} to talk to Marcus", "")]
    [InlineData("Grab me a chair.", "")]
    [InlineData("Marcus, come here.", "Name:Marcus")]
    [InlineData("Captain Reyes wants you.", "Name:Captain Reyes")]
    [InlineData("We met at the Palace of Justice yesterday.", "Name:Palace of Justice")]
    [InlineData("They robbed the Bank of the city.", "Name:Bank")]
    [InlineData("I saw Anna, Ben or Carla.", "Name:Anna|Name:Ben|Name:Carla")]
    [InlineData("We went to Anna's house, then Anna left.", "Name:Anna")]
    [InlineData("Then Al's cat ran off.", "")]
    [InlineData("STOP THAT NOW!", "")]
    [InlineData("Yes, I’m Marcus.", "Name:Marcus")]
    [InlineData("I’m", "")]
    public void Extract_finds_labels_and_names(string text, string expected)
    {
        // Each candidate becomes Kind:Term, joined with '|', so an empty expected string means
        // nothing was extracted.
        var found = GlossaryExtractor.Extract(text).Select(c => $"{c.Kind}:{c.Term}");
        Assert.Equal(expected, string.Join('|', found));
    }

    [Fact]
    public void Extract_stops_at_the_per_text_limit()
    {
        // Eight names are given and the last one kept is the sixth, so extraction is cut at
        // MaxPerText in text order.
        var found = GlossaryExtractor.Extract("He met Anna, Boris, Carla, Dmitri, Elena, Farid, Galina and Hector.");
        Assert.Equal(GlossaryExtractor.MaxPerText, found.Count);
        Assert.Equal("Farid", found[^1].Term);
    }
}

public class GlossaryIndexTests
{
    /// <summary>
    /// Every helper entry is a Name with no user edit and zero uses, so only the term and
    /// translation vary between cases.
    /// </summary>
    private static GlossaryEntry Entry(string term, string translation = "x") =>
        new(term, translation, GlossaryKind.Name, false, 0, DateTime.UnixEpoch);

    [Fact]
    public void Find_matches_whole_terms_with_case_rules_and_keeps_the_longest()
    {
        var index = new GlossaryIndex([
            Entry("Anna"), Entry("sword"), Entry("Palace"), Entry("Palace  of Justice"), Entry("justice"),
        ]);

        string Hits(string text) =>
            string.Join('|', index.Find(text).Select(m => $"{m.Index}:{text.Substring(m.Index, m.Length)}"));

        // The lower-case entry matches upper-case SWORD, while "Anna" does not match "anna". The
        // spaced-out entry matches the single-spaced phrase and beats the shorter "Palace".
        Assert.Equal("4:SWORD", Hits("The SWORD of anna"));
        // Matches need whole words: a longer word or a leading underscore stops the match.
        Assert.Equal("", Hits("swordsman _sword Annabel"));
        Assert.Equal("0:Anna|9:Palace of Justice|33:justice", Hits("Anna saw Palace of Justice, then justice."));
    }

    [Fact]
    public void Blank_entries_are_skipped_and_the_last_entry_per_key_wins()
    {
        // The blank term and the blank translation are both dropped. "Anna" and "anna" share one
        // key, and the later entry replaces the earlier.
        var index = new GlossaryIndex([
            Entry("Anna", "first"), Entry(" ", "blank term"), Entry("Ben", " "), Entry("anna", "last"),
        ]);

        Assert.Equal(1, index.Count);
        // Lookup trims the key and ignores case, so the padded upper-case form finds the stored
        // entry.
        Assert.True(index.TryGet("  ANNA ", out var entry));
        Assert.Equal("last", entry.Translation);
        Assert.Equal("last", Assert.Single(index.Find("hi ANNA")).Entry.Translation);
        Assert.Empty(GlossaryIndex.Empty.Find("Anna"));
    }
}

public class GlossaryExchangeTests
{
    [Fact]
    public void Export_then_import_keeps_terms_kinds_and_game()
    {
        var json = GlossaryExchange.Serialize(42, "Game", [
            new GlossaryEntry("Zelda", "زلدا", GlossaryKind.Name, false, 9, DateTime.UnixEpoch),
            new GlossaryEntry("inventory", "کوله", GlossaryKind.Interface, false, 3, DateTime.UnixEpoch),
            new GlossaryEntry("Ghost", " ", GlossaryKind.Custom, false, 1, DateTime.UnixEpoch),
        ]);

        // Kinds are written in lower case and Persian text is written unescaped.
        Assert.Contains("\"kind\": \"name\"", json);
        Assert.Contains("زلدا", json);
        Assert.True(GlossaryExchange.TryParse(json, out var entries, out var contentId));
        Assert.Equal(42, contentId);
        // The entry whose translation is only a space is not kept on the round trip, and the
        // stored content id comes back.
        Assert.Equal(["inventory:کوله:Interface", "Zelda:زلدا:Name"],
            entries.Select(e => $"{e.Term}:{e.Translation}:{e.Kind}"));
        // Imported entries are marked user-edited and their use counts reset to 0, whatever the
        // file held.
        Assert.All(entries, e => Assert.True(e.UserEdited && e.Uses == 0));
    }

    [Fact]
    public void Import_skips_bad_items_and_reads_unknown_kinds_as_interface()
    {
        var longTerm = new string('a', 61);
        // Each row tests one rule: padding and inner spaces collapse, and a case-insensitive
        // duplicate is dropped with the first kept. A 61-character term, a newline in a
        // translation and an empty term are skipped, kind names ignore case, and unrecognised
        // kinds become Interface.
        var json = $$"""
            {"format":"lorvedex-glossary","entries":[
              {"term":"  Palace   of Justice ","translation":" کاخ ","kind":"NAME"},
              {"term":"palace of justice","translation":"duplicate","kind":"name"},
              {"term":"{{longTerm}}","translation":"too long","kind":"name"},
              {"term":"Line","translation":"two\nlines","kind":"name"},
              {"term":"","translation":"no term","kind":"name"},
              {"term":"Potion","translation":"معجون","kind":"character"},
              {"term":"Elixir","translation":"اکسیر","kind":"7"}
            ]}
            """;

        Assert.True(GlossaryExchange.TryParse(json, out var entries, out var contentId));
        // The file has no content id, so 0 comes back.
        Assert.Equal(0, contentId);
        Assert.Equal(["Palace of Justice:کاخ:Name", "Potion:معجون:Interface", "Elixir:اکسیر:Interface"],
            entries.Select(e => $"{e.Term}:{e.Translation}:{e.Kind}"));
    }

    [Fact]
    public void Import_rejects_files_that_are_not_glossaries()
    {
        // Rejected inputs include empty text, text that is not JSON, a different format, a missing
        // entries array and an oversized file padded past four million characters.
        string[] bad =
        [
            "",
            "not json",
            """{"format":"other","entries":[]}""",
            """{"format":"lorvedex-glossary"}""",
            "{\"format\":\"lorvedex-glossary\",\"entries\":[],\"pad\":\"" + new string('x', 4_000_000) + "\"}",
        ];

        Assert.All(bad, json => Assert.False(GlossaryExchange.TryParse(json, out _, out _)));
        // An empty entries array is still a valid glossary and yields an empty list.
        Assert.True(GlossaryExchange.TryParse("""{"format":"lorvedex-glossary","entries":[]}""", out var none, out _));
        Assert.Empty(none);
    }

    [Fact]
    public void Import_is_capped()
    {
        // One more entry than MaxEntries is exported, and import keeps exactly MaxEntries.
        var items = Enumerable.Range(0, GlossaryExchange.MaxEntries + 1)
            .Select(i => new GlossaryEntry($"term{i}", "t", GlossaryKind.Custom, false, 0, DateTime.UnixEpoch));

        Assert.True(GlossaryExchange.TryParse(GlossaryExchange.Serialize(1, "G", items), out var entries, out _));
        Assert.Equal(GlossaryExchange.MaxEntries, entries.Count);
    }
}

public class TextSimilarityTests
{
    [Theory]
    [InlineData("", "", 1.0)]
    [InlineData("abc", "", 0.0)]
    [InlineData("Hello", "hELLO", 1.0)]
    [InlineData("kitten", "sitting", 4.0 / 7)]
    public void Ratio_is_one_minus_edit_distance_over_longer_length(string a, string b, double expected)
    {
        // kitten to sitting takes 3 edits over a longer length of 7, so 1 minus 3/7 is 4/7. Case
        // is ignored and two empty strings count as equal. Both argument orders are checked, so
        // the ratio must be symmetric.
        Assert.Equal(expected, TextSimilarity.Ratio(a, b), 6);
        Assert.Equal(expected, TextSimilarity.Ratio(b, a), 6);
    }
}
