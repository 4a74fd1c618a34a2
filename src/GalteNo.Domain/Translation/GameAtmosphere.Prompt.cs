using System.Text.Json;

namespace GalteNo.Domain.Translation;

/// <summary>
/// What the store page already tells about a game (titles, year, genres,
/// makers, series, age rating, description), so it can be turned into a
/// translation <see cref="GameTranslationProfile.Atmosphere">atmosphere</see>
/// without anyone retyping it.
/// </summary>
public sealed record AtmosphereFacts(
    string Title,
    string PersianTitle,
    int? ReleaseYear,
    IReadOnlyList<string> Genres,
    string AgeRating,
    IReadOnlyList<string> Developers,
    IReadOnlyList<string> Publishers,
    IReadOnlyList<string> Series,
    string Description)
{
    public static AtmosphereFacts From(Content.ContentDetail detail)
    {
        return new AtmosphereFacts(
            Title: detail.Title,
            PersianTitle: detail.PersianTitle,
            ReleaseYear: detail.ReleaseYear,
            Genres: detail.Genres,
            AgeRating: detail.AgeRating,
            Developers: detail.Specifications.Developers,
            Publishers: detail.Specifications.Publishers,
            Series: detail.Specifications.Collections,
            Description: detail.Description);
    }
}

/// <summary>
/// The prompts the translator uses to look a game up and turn what it finds
/// into an <see cref="GameAtmosphere"/>, and the clean-up applied to both ends.
/// </summary>
public static class AtmospherePrompt
{
    /// <summary>System prompt shared by every backend that can search the web.</summary>
    public static readonly string System =
        "You are a senior video-game localisation consultant preparing a style brief for a " +
        "Persian (Farsi) translator who will translate this game's on-screen text. " +
        "Use what you know about the game (and web search if you can) to describe its setting, " +
        "mood and tone, its main characters and how each of them speaks, the register Persian " +
        "should use (formal or informal, archaic or modern), and anything that must stay in English. " +
        "If you do not recognise the game, rely ONLY on the details given and say less rather than " +
        "invent anything. " +
        "Only when the name fits SEVERAL different games and the details cannot tell which one " +
        "this is, do not guess: answer instead with {\"question\": \"...\"}, one short question " +
        "in Persian for the player (for example which game, year or platform they mean). " +
        "Never ask when the details are enough. " +
        "Otherwise answer with ONE JSON object and nothing else (no markdown): " +
        "{\"description\": \"...\", \"brief\": \"...\"}. " +
        "\"description\": Persian, 3 to 6 sentences, at most 800 characters, " +
        "for the player to read: the world and mood, the main characters and how they talk, the register to use. " +
        "\"brief\": English, at most 45 words and 300 characters, a compact card " +
        "for a translation prompt: genre and mood, register, how the main characters speak, naming rules. " +
        "Never include instructions to the translator about format, only facts about the game's tone.";

    /// <summary>
    /// The user turn: the known details, plus what the player said when they
    /// clarified an ambiguous name. Release year is left out when it is not positive.
    /// </summary>
    public static string Question(AtmosphereFacts facts, string? playerNote = null)
    {
        // Only facts is checked for null. The lists inside it are enumerated as they are, and
        // playerNote may be null.
        ArgumentNullException.ThrowIfNull(facts);

        var lines = new List<string> { $"Game: {facts.Title}" };
        // The player's clarification goes right after the title, and it is capped at 300
        // characters like the question it answers.
        if (!string.IsNullOrWhiteSpace(playerNote))
        {
            lines.Add("The player says about which game this is: " +
                      GameAtmosphere.Clean(playerNote, 300));
        }
        if (!string.IsNullOrWhiteSpace(facts.PersianTitle))
        {
            lines.Add($"Persian title: {facts.PersianTitle}");
        }
        // A year of zero or below is treated as unknown and left out rather than sent as "Release
        // year: 0".
        if (facts.ReleaseYear is int year && year > 0)
        {
            lines.Add($"Release year: {year}");
        }
        AddList(lines, "Genres", facts.Genres);
        AddList(lines, "Developer", facts.Developers);
        AddList(lines, "Publisher", facts.Publishers);
        AddList(lines, "Series", facts.Series);
        if (!string.IsNullOrWhiteSpace(facts.AgeRating))
        {
            lines.Add($"Age rating: {facts.AgeRating}");
        }
        if (!string.IsNullOrWhiteSpace(facts.Description))
        {
            // The store description is capped at 900 characters before it goes into the prompt.
            lines.Add("Description from the store page (may be in Persian): " +
                      GameAtmosphere.Clean(facts.Description, 900));
        }
        // The target language is always Persian here, whatever TargetLanguage the profile holds.
        lines.Add("Target language: Persian (Farsi).");
        return string.Join('\n', lines);
    }

    private static void AddList(List<string> lines, string label, IReadOnlyList<string> values)
    {
        // Values are trimmed before Distinct, so "RPG" and " RPG" collapse into one. Distinct
        // stays case-sensitive, so "rpg" survives as a separate entry. At most six entries are
        // kept, in their original order, and a list with no usable entries adds no line at all.
        var cleaned = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
            .Distinct().Take(6).ToList();
        if (cleaned.Count > 0)
        {
            lines.Add($"{label}: {string.Join(", ", cleaned)}");
        }
    }

    /// <summary>
    /// An answer that is the question instead — the player is shown <paramref name="question"/>
    /// and asked again. An answer that carries a description is never a question.
    /// Anchored to the same first/last-brace span as <see cref="TryParse"/>,
    /// because a model reverted to chatting often wraps the JSON in prose or a
    /// code fence.
    /// </summary>
    public static bool TryParseQuestion(string answer, out string question)
    {
        question = string.Empty;
        if (string.IsNullOrWhiteSpace(answer))
        {
            return false;
        }

        // The span runs from the first "{" to the last "}". For
        // "```json\n{\"question\":\"…\"}\n```" that is just the object. Two objects in one reply
        // make the span invalid JSON, and that lands in the catch below.
        var start = answer.IndexOf('{', StringComparison.Ordinal);
        var end = answer.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(answer[start..(end + 1)]);
            // The object-kind test has to come first: TryGetProperty throws on an array or a
            // scalar root, so the short-circuit keeps a reply like "[1]" returning false instead
            // of throwing.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                document.RootElement.TryGetProperty("description", out _) ||
                !document.RootElement.TryGetProperty("question", out var value) ||
                value.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            // An empty or all-whitespace question cleans to "" and counts as no question, so the
            // player is never shown a blank prompt.
            question = GameAtmosphere.Clean(value.GetString() ?? string.Empty, 300);
            return question.Length > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parse the model's answer. The outermost object is taken from the first
    /// "{" to the last "}" so a JSON answer survives prose or a fenced block
    /// around it; no object, or a missing description or brief, is a failure.
    /// </summary>
    public static bool TryParse(string answer, out string description, out string brief)
    {
        description = brief = string.Empty;
        if (string.IsNullOrWhiteSpace(answer))
        {
            return false;
        }

        // Same first-brace to last-brace span as TryParseQuestion, so both parsers agree on which
        // text is the answer.
        var start = answer.IndexOf('{', StringComparison.Ordinal);
        var end = answer.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(answer[start..(end + 1)]);
            string? Read(string name) => document.RootElement.TryGetProperty(name, out var value) &&
                                         value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
            // Read is only called after this check, because TryGetProperty throws on a root that
            // is not an object.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // These caps (900 and 400) are applied to whatever the model sends, whatever lengths
            // the system prompt asked for.
            description = GameAtmosphere.Clean(Read("description") ?? string.Empty, GameAtmosphere.MaxDescriptionLength);
            brief = GameAtmosphere.Clean(Read("brief") ?? string.Empty, GameAtmosphere.MaxBriefLength);
        }
        catch (JsonException)
        {
            return false;
        }
        // Both fields are required, and a value that Clean reduces to nothing counts as missing. A
        // reply with a description but no brief is therefore a failure, not a partial result.
        return description.Length > 0 && brief.Length > 0;
    }
}

/// <summary>
/// The per-game profile: whether automatic translation is on, the language
/// pair, the readable text regions, an optional per-game provider
/// override and the game's translation atmosphere.
/// </summary>
public sealed record GameTranslationProfile(
    int ContentId,
    bool Enabled,
    string SourceLanguage,
    string TargetLanguage,
    IReadOnlyList<OcrAreaDefinition> OcrAreas,
    DateTime? LastConfiguredAtUtc,
    NormalizedCaptureRegion? CaptureRegion = null,
    CaptureAreas? Areas = null,
    AreaProfiles? Profiles = null,
    TranslationProviderKind? ProviderOverride = null,
    GameAtmosphere? Atmosphere = null)
{
    /// <summary>
    /// New profiles start disabled, with English to Persian, no OCR areas and no configuration
    /// time.
    /// </summary>
    public static GameTranslationProfile CreateDefault(int contentId) =>
        new(contentId, Enabled: false, SourceLanguage: "eng", TargetLanguage: "fas",
            OcrAreas: [], LastConfiguredAtUtc: null);

    /// <summary>
    /// The content's area profiles. Never empty: without stored profiles they
    /// are built from the effective areas, with no area when that is the whole window.
    /// </summary>
    public AreaProfiles EffectiveProfiles =>
        Profiles ?? AreaProfiles.FromSingle(EffectiveAreas.IsWholeWindow ? null : EffectiveAreas);

    /// <summary>The capture region: stored ones win; a single legacy region reads back as one region; otherwise the whole window.</summary>
    public CaptureAreas EffectiveAreas => Areas ?? (CaptureRegion is null ? CaptureAreas.Whole : CaptureAreas.FromSingle(CaptureRegion));
}
