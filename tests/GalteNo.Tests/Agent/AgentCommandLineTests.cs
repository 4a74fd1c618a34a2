/*
 * Runs the agent's Main through reflection, with the console captured into a string. The agent
 * talks to a fake chat endpoint served by an HttpListener on a free loopback port. The constructor
 * picks the port, starts the listener and its answer loop, and sets the API key variable. Dispose
 * closes the listener and clears that key and the two prepare variables. The endpoint records the
 * second message's content of every request it reads in _sent, so a test can assert what was sent,
 * or that nothing was. xUnit makes a new instance per test, so each test gets its own listener and
 * _sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using GalteNo.TranslationAgent;
using GalteNo.TranslationAgent.Translation;

namespace GalteNo.Tests.Agent;

/// <summary>
/// The agent's own entry point, run as a process would run it, for the modes that need no
/// window: the model it talks to is an OpenAI-compatible endpoint on 127.0.0.1 that answers
/// "[fa] " and the text it was sent.
/// </summary>
[Collection(nameof(UsageMeter))]
public sealed class AgentCommandLineTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _sent = new();

    public AgentCommandLineTests()
    {
        // Binding port 0 lets the system choose a free port. The probe is stopped at once so that
        // the HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The answer loop runs unawaited for the instance's life. It ends when Close makes
        // GetContextAsync throw one of the two caught exceptions.
        _ = AnswerAsync();
        Environment.SetEnvironmentVariable(AgentOptions.ApiKeyEnvironmentVariable, "test-key");
    }

    private string BaseUrl { get; }

    public void Dispose()
    {
        _listener.Close();
        foreach (var name in new[] { AgentOptions.ApiKeyEnvironmentVariable, "LORVEDEX_PREPARE_SYSTEM", "LORVEDEX_PREPARE_QUESTION" })
        {
            Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public void Translate_sends_key_prompts_as_placeholders_and_prints_the_restored_translation()
    {
        var (exit, output) = Run("--translate", "Press (A) to jump", "--provider", "openai", "--base-url", BaseUrl);

        Assert.Equal(0, exit);
        // The key prompt (A) reaches the model as {0}. The fake reply "[fa] Press {0} to jump" is
        // then printed with (A) put back in its place.
        Assert.Equal("Press {0} to jump", Assert.Single(_sent));
        Assert.Contains("result  : [fa] Press (A) to jump", output);
    }

    [Fact]
    public void Prepare_game_asks_the_question_and_prints_usage_and_the_answer_as_base64()
    {
        UsageMeter.Take();
        Environment.SetEnvironmentVariable("LORVEDEX_PREPARE_SYSTEM", "You brief translators.");
        Environment.SetEnvironmentVariable("LORVEDEX_PREPARE_QUESTION", "Who is Arthas?");

        var (exit, output) = Run("--prepare-game", "--provider", "openai", "--base-url", BaseUrl);

        Assert.Equal(0, exit);
        // The 17 in the expected usage line is the total_tokens that the fake endpoint reports for
        // each reply.
        Assert.Contains("usage : 1 17 14", output);
        // The answer is printed as base64 of its UTF-8 bytes. The prefix is cut off and the rest
        // is trimmed of any trailing line break before decoding, so the decoded text is "[fa] "
        // plus the question.
        var line = output.Split('\n').Single(l => l.StartsWith("result-b64 : ", StringComparison.Ordinal));
        Assert.Equal("[fa] Who is Arthas?", Encoding.UTF8.GetString(Convert.FromBase64String(line["result-b64 : ".Length..].Trim())));
    }

    [Theory]
    [InlineData("--prepare-game", "--provider", "google")]
    [InlineData("--prepare-game", "--provider", "openai")]
    [InlineData("--translate", "Hello", "--provider", "gemini")]
    public void A_run_that_cannot_ask_a_model_exits_1_before_any_request(params string[] args)
    {
        // The first has no model behind it, the second no question, the third no key.
        Environment.SetEnvironmentVariable("LORVEDEX_PREPARE_SYSTEM", args[^1] == "google" ? "s" : null);
        Environment.SetEnvironmentVariable("LORVEDEX_PREPARE_QUESTION", args[^1] == "google" ? "q" : null);
        // Only the gemini case loses its key. The other two get one, so their own missing piece is
        // what stops them.
        Environment.SetEnvironmentVariable(AgentOptions.ApiKeyEnvironmentVariable, args[^1] == "gemini" ? null : "k");

        Assert.Equal(1, Run(args).Exit);
        // An empty _sent shows the exit happened before any request reached the fake endpoint.
        Assert.Empty(_sent);
    }

    [Fact]
    public void A_translation_the_endpoint_fails_exits_7()
    {
        // The fake endpoint answers the text "fail" with status 500. The agent reports this as
        // Translation.ServiceFailed with exit code 7.
        var (exit, output) = Run("--translate", "fail", "--provider", "openai", "--base-url", BaseUrl);

        Assert.Equal(7, exit);
        Assert.Contains("Translation.ServiceFailed", output);
    }

    [Fact]
    public void Check_reports_the_missing_reader_files_with_exit_3()
    {
        // Here nothing writes the reader's files beside the agent, so the check finds them
        // missing. AgentPreflightTests writes them and then deletes them again.
        var (exit, output) = Run("--check");

        // A machine without AVX2 is reported first, with exit 2.
        Assert.Equal(System.Runtime.Intrinsics.X86.Avx2.IsSupported ? 3 : 2, exit);
        Assert.Contains("OCR engine     : NO", output);
    }

    internal static (int Exit, string Output) Run(params string[] args)
    {
        // Main is found by name as a non-public static method of the agent's Program type. It is
        // invoked with the argument array as its single parameter.
        var main = typeof(AgentOptions).Assembly.GetType("GalteNo.TranslationAgent.Program")!
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Output and error go to one writer, so assertions see messages from either. The finally
        // block restores both original writers even when Main throws.
        var (output, error) = (Console.Out, Console.Error);
        var written = new StringWriter();
        Console.SetOut(written);
        Console.SetError(written);
        try
        {
            return ((int)main.Invoke(null, [args])!, written.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    private async Task AnswerAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var body = JsonDocument.Parse(context.Request.InputStream);
            // The second message's content is taken as the text sent. It is recorded before the
            // reply is built, so failing requests are counted too.
            var text = body.RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!;
            _sent.Add(text);
            // Only the text "fail" gets status 500. The reply body is written either way.
            context.Response.StatusCode = text == "fail" ? 500 : 200;
            var reply = JsonSerializer.Serialize(new
            {
                choices = new[] { new { message = new { content = "[fa] " + text } } },
                usage = new { total_tokens = 17 },
            });
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            context.Response.Close();
        }
    }
}
