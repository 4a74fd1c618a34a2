/*
 * Immutable usage totals for one provider and one month.
 */
namespace GalteNo.Storage;

public sealed record ProviderUsage(
    string ProviderId,
    string Month,
    int Requests,
    long Tokens,
    long Characters);
