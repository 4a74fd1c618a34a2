/*
 * Tests the Gemini, OpenAI and GapGPT providers against FakeModelApi. The checks cover the URL,
 * auth header and body each provider sends, how it reads the answer, refusals and odd shapes, the
 * one-time retries, attempt timeouts, glossary prompts and usage metering. The factory's key and
 * kind checks are tested too. Each FakeModelApi answers from a queue, so the number of replies
 * queued fixes how many requests a test allows.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Translation;

namespace GalteNo.Tests.Agent;

/// <summary>
/// Tests in one xUnit collection do not run in parallel. This keeps the static UsageMeter counts
/// from mixing with those of other tests in the collection.
/// </summary>
[Collection(nameof(UsageMeter))]
public class TranslationProviderTests
{
    private const string Key = "test-key";

    /// <summary>
    /// Each provider is pointed at a local base URL and sends through the fake handler. Anything
    /// other than "gemini" or "openai" builds the GapGPT provider.
    /// </summary>
    private static LlmTranslationProviderBase Provider(string kind, FakeModelApi api, string? model = null) => kind switch
    {
        "gemini" => new GeminiTranslationProvider(Key, model, "http://127.0.0.1:5099/v1beta/", new HttpClient(api)),
        "openai" => new OpenAiTranslationProvider(Key, model, "http://127.0.0.1:5099/v1/", new HttpClient(api)),
        _ => new GapGptTranslationProvider(Key, model, "http://127.0.0.1:5099/v1/", new HttpClient(api)),
    };

    /// <summary>
    /// The Gemini reply includes a part flagged as a thought, and the GapGPT reply has a reasoning
    /// item first. The reader must skip both to find the text.
    /// </summary>
    private static string Answer(string kind, string text) => kind switch
    {
        "gemini" => $$$"""{"candidates":[{"content":{"parts":[{"text":"thinking","thought":true},{"text":"{{{text}}}"}]}}],"usageMetadata":{"totalTokenCount":42}}""",
        "openai" => $$$"""{"choices":[{"message":{"content":"{{{text}}}"}}],"usage":{"total_tokens":42}}""",
        _ => $$$"""{"output":[{"type":"reasoning"},{"type":"message","content":[{"type":"output_text","text":"{{{text}}}"}]}],"usage":{"input_tokens":30,"output_tokens":12}}""",
    };

    /// <summary>
    /// Each shape is the way that endpoint's reply carries a refusal.
    /// </summary>
    private static string Refusal(string kind) => kind switch
    {
        "gemini" => """{"promptFeedback":{"blockReason":"SAFETY"}}""",
        "openai" => """{"choices":[{"message":{"content":null,"refusal":"no"}}]}""",
        _ => """{"error":{"message":"refused"}}""",
    };

    [Theory]
    [InlineData("gemini")]
    [InlineData("openai")]
    [InlineData("gapgpt")]
    public async Task Sends_the_request_its_endpoint_takes_and_reads_the_translation_back(string kind)
    {
        var api = new FakeModelApi((200, Answer(kind, "سلام")));
        using var provider = Provider(kind, api);
        provider.SetStyleBrief("Gritty, informal.");

        var result = await provider.TranslateAsync("Hello", "en", "fa");

        Assert.Equal("سلام", result.Value);
        var (url, authorization, googleKey, body) = Assert.Single(api.Requests);
        string instruction;
        switch (kind)
        {
            case "gemini":
                // With no model given, Gemini defaults to gemini-2.5-flash, and its key travels in
                // the x-goog-api-key header, not Authorization.
                Assert.Equal("http://127.0.0.1:5099/v1beta/models/gemini-2.5-flash:generateContent", url);
                Assert.Equal(Key, googleKey);
                Assert.Equal("Hello", body.GetProperty("contents")[0].GetProperty("parts")[0].GetProperty("text").GetString());
                // Gemini's thinking budget is sent as 0.
                Assert.Equal(0, body.GetProperty("generationConfig").GetProperty("thinkingConfig").GetProperty("thinkingBudget").GetInt32());
                instruction = body.GetProperty("systemInstruction").GetProperty("parts")[0].GetProperty("text").GetString()!;
                break;
            case "openai":
                Assert.Equal("http://127.0.0.1:5099/v1/chat/completions", url);
                Assert.Equal("Bearer " + Key, authorization);
                // With no model given, OpenAI defaults to gpt-4o-mini.
                Assert.Equal("gpt-4o-mini", body.GetProperty("model").GetString());
                Assert.Equal("Hello", body.GetProperty("messages")[1].GetProperty("content").GetString());
                instruction = body.GetProperty("messages")[0].GetProperty("content").GetString()!;
                break;
            default:
                Assert.Equal("http://127.0.0.1:5099/v1/responses", url);
                Assert.Equal("Bearer " + Key, authorization);
                Assert.Equal("Hello", body.GetProperty("input").GetString());
                // The responses endpoint is asked not to store the exchange.
                Assert.False(body.GetProperty("store").GetBoolean());
                instruction = body.GetProperty("instructions").GetString()!;
                break;
        }

        // The system instruction must name both languages and carry the style brief set above.
        Assert.Contains("en", instruction);
        Assert.Contains("fa", instruction);
        Assert.Contains("Gritty, informal.", instruction);
    }

    [Theory]
    [InlineData("gemini")]
    [InlineData("openai")]
    [InlineData("gapgpt")]
    public async Task A_refusal_fails_as_refused(string kind)
    {
        using var provider = Provider(kind, new FakeModelApi((200, Refusal(kind))));

        var result = await provider.TranslateAsync("Hello", "en", "fa");

        Assert.Equal(TranslationErrors.ProviderRefused, result.Error);
    }

    [Theory]
    [InlineData("openai")]
    [InlineData("gapgpt")]
    public async Task A_bad_request_about_temperature_is_retried_once_without_it(string kind)
    {
        // The replies are a temperature complaint, a success, then another complaint. The first
        // call uses the first two, and the second call gets the third.
        var api = new FakeModelApi(
            (400, """{"error":{"message":"Unsupported value: 'temperature' does not support 0"}}"""),
            (200, Answer(kind, "سلام")),
            (400, """{"error":{"message":"temperature"}}"""));
        using var provider = Provider(kind, api);

        Assert.Equal("سلام", (await provider.TranslateAsync("Hello", "en", "fa")).Value);
        Assert.True(api.Requests[0].Body.TryGetProperty("temperature", out _));
        Assert.False(api.Requests[1].Body.TryGetProperty("temperature", out _));

        // Once dropped, another complaint is not retried.
        Assert.Equal(TranslationErrors.ServiceFailed, (await provider.TranslateAsync("Hello", "en", "fa")).Error);
        // The third request drew the third reply. It was not retried, since the provider has
        // already dropped temperature.
        Assert.Equal(3, api.Requests.Count);
    }

    [Fact]
    public async Task A_research_call_rejected_with_a_bad_request_is_retried_without_the_search_tool()
    {
        // The first request, with the search tool, is rejected. The retry without it gets the
        // answer and keeps the caller's system instruction.
        var api = new FakeModelApi((400, """{"error":{}}"""), (200, Answer("gemini", "پاسخ")));
        using var provider = Provider("gemini", api);
        provider.Research = true;

        var result = await provider.PromptAsync("What is this game about?", "You brief translators.");

        Assert.Equal("پاسخ", result.Value);
        Assert.True(api.Requests[0].Body.TryGetProperty("tools", out _));
        Assert.False(api.Requests[1].Body.TryGetProperty("tools", out _));
        Assert.Equal("You brief translators.", api.Requests[1].Body.GetProperty("systemInstruction").GetProperty("parts")[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task Without_research_a_bad_request_is_not_retried_and_rejected_keys_are_named()
    {
        // Each status is queued once. 400 maps to ServiceFailed, 401 to KeyRejected and 429 to
        // RateLimited, and a total of three requests shows none was retried.
        var api = new FakeModelApi((400, "{}"), (401, "{}"), (429, "{}"));
        using var provider = Provider("gemini", api);

        Assert.Equal(TranslationErrors.ServiceFailed, (await provider.TranslateAsync("a", "en", "fa")).Error);
        Assert.Equal(TranslationErrors.KeyRejected, (await provider.TranslateAsync("a", "en", "fa")).Error);
        Assert.Equal(TranslationErrors.RateLimited, (await provider.TranslateAsync("a", "en", "fa")).Error);
        Assert.Equal(3, api.Requests.Count);
    }

    [Fact]
    public async Task A_timed_out_attempt_is_tried_once_more_then_fails_as_a_timeout()
    {
        // Each null reply hangs until the 100 ms attempt timeout. The first call times out twice
        // and fails. The second times out once and then gets the fourth reply, for 4 requests in
        // all.
        var api = new FakeModelApi((200, null), (200, null), (200, null), (200, Answer("openai", "دوم")));
        using var provider = Provider("openai", api);
        provider.SetAttemptTimeout(TimeSpan.FromMilliseconds(100));

        Assert.Equal(TranslationErrors.Timeout, (await provider.TranslateAsync("a", "en", "fa")).Error);
        Assert.Equal("دوم", (await provider.TranslateAsync("a", "en", "fa")).Value);
        Assert.Equal(4, api.Requests.Count);
    }

    [Theory]
    [InlineData("gemini", """{"candidates":[]}""")]
    [InlineData("openai", """{"choices":[{"message":{"content":""}}]}""")]
    [InlineData("gapgpt", """{"id":"x"}""")]
    [InlineData("gapgpt", "not json")]
    public async Task A_reply_of_no_known_shape_is_unexpected(string kind, string reply)
    {
        using var provider = Provider(kind, new FakeModelApi((200, reply)));

        Assert.Equal(TranslationErrors.UnexpectedResponse, (await provider.TranslateAsync("a", "en", "fa")).Error);
    }

    [Fact]
    public async Task The_glossary_reaches_the_instruction_and_answered_requests_are_metered()
    {
        // Drains earlier usage so the counts below cover this call only.
        UsageMeter.Take();
        var api = new FakeModelApi((200, Answer("gapgpt", "آرتاس")));
        using var provider = Provider("gapgpt", api);

        await provider.TranslateWithGlossaryAsync("Arthas", "en", "fa", [("Arthas", "آرتاس")]);

        Assert.Contains("Arthas = آرتاس", api.Requests[0].Body.GetProperty("instructions").GetString());
        var usage = Assert.Single(UsageMeter.Take(), u => u.Provider == "gapgpt");
        // Tokens are 30 input plus 12 output, 42, and the 6 characters are the length of "Arthas".
        Assert.Equal((1, 42L, 6L), (usage.Requests, usage.Tokens, usage.Characters));
    }

    [Theory]
    [InlineData(TranslationProviderKind.GoogleFree, null, "google-free")]
    [InlineData(TranslationProviderKind.OpenAi, "k", "openai")]
    [InlineData(TranslationProviderKind.OpenAi, " ", "Translation.KeyMissing")]
    [InlineData((TranslationProviderKind)99, "k", "Translation.UnknownProvider")]
    public void The_factory_builds_the_named_provider_and_refuses_a_missing_key(TranslationProviderKind kind, string? key, string expected)
    {
        // GoogleFree needs no key, a blank key is refused as KeyMissing, and an undefined kind
        // (99) is refused as UnknownProvider.
        var built = TranslationProviderFactory.Create(kind, key, null, null);

        // The expected value is the provider id on success and the error code on failure.
        Assert.Equal(expected, built.IsSuccess ? built.Value.ProviderId : built.Error.Code);
        (built.IsSuccess ? built.Value as IDisposable : null)?.Dispose();
    }
}
