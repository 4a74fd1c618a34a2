using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteNo.Domain.Translation;

/// <summary>The glossary as a file, for sharing translated terms story to story and player
/// to player. Entries travel without their <see cref="GlossaryEntry.Uses">use counts</see>;
/// those were read off someone else's game screens and mean nothing here. Unknown kinds
/// are read with a default.</summary>
public static class GlossaryExchange
{
    /// <summary>
    /// Import rejects any file whose format field differs from this value, compared ordinally.
    /// </summary>
    public const string Format = "lorvedex-glossary";

    /// <summary>Imports are capped (a hostile or mistaken file can't be unbounded).</summary>
    public const int MaxEntries = 5_000;

    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // CJK stays readable in the file.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Serialise entries with the game they belong to, so an import can ask which
    /// game a file came from before polluting another. Kinds travel lowercase so a
    /// human-edited file can write <c>"character"</c>.</summary>
    public static string Serialize(int contentId, string title, IEnumerable<GlossaryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var document = new Document(
            Format,
            1,
            new GameInfo(contentId, title),
            entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Term)
                    && !string.IsNullOrWhiteSpace(e.Translation))
                .OrderBy(e => e.Term, StringComparer.OrdinalIgnoreCase)
                .Select(e => new Item(e.Term, e.Translation, e.Kind.ToString().ToLowerInvariant()))
                .ToList());
        // Options keep the output indented and leave non-ASCII text unescaped.
        return JsonSerializer.Serialize(document, Options);
    }

    /// <summary>Parse an exported file. Unknown fields and kinds are skipped, not fatal; an
    /// unparseable file returns <c>false</c>.</summary>
    public static bool TryParse(string json, out IReadOnlyList<GlossaryEntry> entries, out int contentId)
    {
        entries = Array.Empty<GlossaryEntry>();
        contentId = 0;
        // The size cap is checked before parsing, so an oversized file is rejected without
        // building a document.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4_000_000)
        {
            return false;
        }
        Document? document;
        try
        {
            // Default options are used here, so property names must match the JsonPropertyName
            // spellings exactly.
            document = JsonSerializer.Deserialize<Document>(json, (JsonSerializerOptions?)null);
        }
        catch (JsonException)
        {
            return false;
        }
        // A file with the wrong format tag or with no entries array fails; an empty array still
        // parses and returns true.
        if (document is null || !string.Equals(document.Format, Format, StringComparison.Ordinal)
            || document.Entries is null)
        {
            return false;
        }
        // A missing game block gives a content id of 0.
        contentId = document.Game?.Id ?? 0;

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var parsed = new List<GlossaryEntry>();
        foreach (var item in document.Entries)
        {
            var term = GlossaryText.Clean(item.Term ?? string.Empty);
            var translation = (item.Translation ?? string.Empty).Trim();
            // Length and single-line guards, and one entry per normalised key.
            if (term.Length is > 0 and <= 60 && translation.Length is > 0 and <= 120
                && !term.Contains('\n') && !translation.Contains('\n')
                && seen.Add(GlossaryText.Key(term)))
            {
                // IsDefined rejects numeric strings that parse but name no kind, so they also fall
                // back to Interface.
                var kind = Enum.TryParse<GlossaryKind>(item.Kind, ignoreCase: true, out var k)
                    && Enum.IsDefined(k) ? k : GlossaryKind.Interface;
                // Imported entries start with zero uses and count as player-edited, which ranks
                // them first when duplicates are grouped.
                parsed.Add(new GlossaryEntry(term, translation, kind,
                    true, 0, DateTime.UtcNow));
                // The cap counts accepted entries, not items read, so skipped items do not use it
                // up.
                if (parsed.Count >= MaxEntries)
                {
                    break;
                }
            }
        }
        entries = parsed;
        return true;
    }

    private sealed record Document(
        [property: JsonPropertyName("format")] string Format,
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("game")] GameInfo Game,
        [property: JsonPropertyName("entries")] List<Item> Entries);

    private sealed record GameInfo(
        [property: JsonPropertyName("id")] int Id,
        [property: JsonPropertyName("title")] string Title);

    private sealed record Item(
        [property: JsonPropertyName("term")] string Term,
        [property: JsonPropertyName("translation")] string Translation,
        [property: JsonPropertyName("kind")] string Kind);
}
