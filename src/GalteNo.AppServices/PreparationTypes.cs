namespace GalteNo.AppServices;

/// <summary>What preparing a tome's atmosphere will cost.</summary>
public sealed record PreparationCost(long Tokens, double? CostUsd);

/// <summary>One answer from the atmosphere's "chat with the AI" — the text
/// plus request, token and character counts.</summary>
public sealed record AtmosphereAnswer(string Text, int Requests = 0, long Tokens = 0, long Characters = 0);
