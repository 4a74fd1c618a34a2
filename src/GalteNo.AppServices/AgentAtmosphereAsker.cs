using System.Globalization;
using System.Text;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

/// <summary>
/// Asks the game's AI engine through the agent's <c>--prepare-game</c> mode, which reads the
/// system prompt and the question from the environment and prints <c>usage : requests tokens
/// characters</c> and <c>result-b64 : base64</c>.
/// </summary>
internal sealed class AgentAtmosphereAsker : IAtmosphereAsker
{
    public const string SystemVariable = "LORVEDEX_PREPARE_SYSTEM";
    public const string QuestionVariable = "LORVEDEX_PREPARE_QUESTION";

    public async Task<Result<AtmosphereAnswer>> AskAsync(
        ProviderChoice model, string systemPrompt, string question, CancellationToken cancellationToken)
    {
        var ran = await AgentCommand.RunAsync(
            AgentCommand.ProviderArguments(model).Prepend("--prepare-game"),
            new Dictionary<string, string?>
            {
                [AgentCommand.ApiKeyVariable] = model.ApiKey,
                [SystemVariable] = systemPrompt,
                [QuestionVariable] = question,
            },
            cancellationToken).ConfigureAwait(false);
        if (ran.IsFailure)
            return Result.Failure<AtmosphereAnswer>(ran.Error);

        return ran.Value.ExitCode == 0 && Parse(ran.Value.Lines) is { } answer
            ? Result.Success(answer)
            : Result.Failure<AtmosphereAnswer>(AgentCommand.ErrorOf(ran.Value));
    }

    /// <summary>The answer in the agent's output lines, or null when it printed none.</summary>
    internal static AtmosphereAnswer? Parse(IReadOnlyList<string> lines)
    {
        var encoded = AgentCommand.ValueOf(lines, "result-b64");
        if (encoded is null)
            return null;

        string text;
        try
        {
            text = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
        catch (FormatException)
        {
            return null;
        }

        // The usage line is optional, and so is each of its three numbers.
        var usage = (AgentCommand.ValueOf(lines, "usage") ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(n => long.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0)
            .Concat([0L, 0L, 0L])
            .ToArray();
        return new AtmosphereAnswer(text, (int)usage[0], usage[1], usage[2]);
    }
}
