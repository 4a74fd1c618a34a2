namespace GalteNo.Domain.Translation;

/// <summary>
/// The one provider the translation flow will use: the kind the user chose in translation
/// settings, paired with that kind's key, model and base URL.
/// </summary>
public sealed record ProviderChoice(
    TranslationProviderKind Kind,
    string ApiKey,
    string Model,
    string BaseUrl);
