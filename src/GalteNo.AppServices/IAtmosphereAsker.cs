using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

/// <summary>
/// Asks the chosen AI engine one question for a game's atmosphere card.
/// </summary>
public interface IAtmosphereAsker
{
    Task<Result<AtmosphereAnswer>> AskAsync(ProviderChoice model, string systemPrompt, string question, CancellationToken cancellationToken = default);
}
