using GalteNo.Storage;

namespace GalteNo.AppServices;
 
public interface IProviderUsageService
{
    /// <summary>What each translation service has been used for so far this month.</summary>
    Task<IReadOnlyList<ProviderUsage>> ThisMonthAsync(CancellationToken cancellationToken = default);

    /// <summary>What <paramref name="tokens"/> of a service that prices per token would cost.</summary>
    /// <remarks>
    /// Pure, so it is testable and the calculation is in one place.
    /// </remarks>
    public static double EstimatedCost(long tokens, double pricePerMillionTokens) =>
        tokens / 1_000_000.0 * pricePerMillionTokens;
}
