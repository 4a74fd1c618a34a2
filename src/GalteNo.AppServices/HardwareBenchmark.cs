/*
 * Matches detected CPU and GPU model strings to benchmark scores by comparing normalized names
 * against a reference catalogue. The catalogue is the embedded one merged with API data; it is
 * built on the first MatchAsync call and reused afterwards. Each lookup normalizes both names,
 * scores every candidate with ComputeSimilarity, and keeps the best score only if it reaches
 * MinConfidence.
 */
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

public interface IHardwareBenchmarkMatcher
{
    Task<Result<(HardwareBenchmarkMatch? Cpu, HardwareBenchmarkMatch? Gpu)>> MatchAsync(string? detectedCpuModel, string? detectedGpuModel, CancellationToken cancellationToken = default);
}

internal sealed class HardwareBenchmarkMatcher : IHardwareBenchmarkMatcher
{
    private readonly IHardwareBenchmarkApiClient _apiClient;
    /// <summary>
    /// Set by the first MatchAsync call and reused after that; if the API fails on that call, the
    /// embedded-only reference is kept and the API is not asked again.
    /// </summary>
    private HardwareBenchmarkReference? _cachedReference;

    public HardwareBenchmarkMatcher(IHardwareBenchmarkApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    public async Task<Result<(HardwareBenchmarkMatch? Cpu, HardwareBenchmarkMatch? Gpu)>> MatchAsync(
        string? detectedCpuModel, string? detectedGpuModel, CancellationToken cancellationToken = default)
    {
_cachedReference ??= await BuildReferenceAsync(cancellationToken).ConfigureAwait(false);

        var cpuMatch = FindBestMatch(detectedCpuModel, _cachedReference.Cpus);
        var gpuMatch = FindBestMatch(detectedGpuModel, _cachedReference.Gpus);

        // Always succeeds; a missing or weak match shows up as a match whose model and score are
        // both null.
        return Result.Success((cpuMatch, gpuMatch));
    }

    /// <summary>
    /// مرجع بنچمارک: کاتالوگ تعبیه‌شده، تکمیل‌شده با داده‌های API؛ اگر API پاسخ ندهد فقط کاتالوگ تعبیه‌شده.
    /// </summary>
    private async Task<HardwareBenchmarkReference> BuildReferenceAsync(CancellationToken cancellationToken)
    {
        var embeddedReference = EmbeddedBenchmarkLoader.Load();
        var apiResult = await _apiClient.GetReferenceDataAsync(cancellationToken).ConfigureAwait(false);
        // Any API failure falls back to the embedded catalogue alone; the API value is read only
        // on success.
        if (!apiResult.IsSuccess)
        {
            return embeddedReference;
        }

        var mergedCpus = MergePreferringFirst(embeddedReference.Cpus, apiResult.Value!.Cpus);
        var mergedGpus = MergePreferringFirst(embeddedReference.Gpus, apiResult.Value.Gpus);
        return new HardwareBenchmarkReference(mergedCpus, mergedGpus);
    }

    /// <summary>
    /// ادغام دو فهرست؛ برای مدل‌های هم‌نام (پس از نرمال‌سازی) مورد فهرست اول می‌ماند.
    /// </summary>
    private static List<HardwareItem> MergePreferringFirst(
        IReadOnlyList<HardwareItem> primary, IReadOnlyList<HardwareItem> supplementary)
    {
        var seenNormalizedModels = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in primary)
        {
            if (item.Model is null)
            {
                continue; 
            }

            seenNormalizedModels.Add(Normalize(item.Model));
        }

        // Primary items without a model are still copied into the result; only supplementary items
        // without a model are dropped.
        var merged = new List<HardwareItem>(primary);
        foreach (var item in supplementary)
        {
            if (item.Model is null)
            {
                continue; 
            }

            // Add returns false for a model already seen, so among duplicates within the
            // supplementary list the first one also wins.
            if (seenNormalizedModels.Add(Normalize(item.Model)))
            {
                merged.Add(item); 
            }
        }

        return merged;
    }

    private static HardwareBenchmarkMatch FindBestMatch(string? detectedModel, IReadOnlyList<HardwareItem> candidates)
    {
        var normalizedDetected = Normalize(detectedModel);

        HardwareItem? bestItem = null;
        var bestSimilarity = 0.0;

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate.Model))
            {
                continue;
            }

            var normalizedCandidate = Normalize(candidate.Model);
            var similarity = ComputeSimilarity(normalizedDetected, normalizedCandidate);

            // The strict comparison keeps the earliest candidate on ties, and a candidate scoring
            // 0 is never chosen because bestSimilarity starts at 0.
            if (similarity > bestSimilarity)
            {
                bestSimilarity = similarity;
                bestItem = candidate;
            }
        }

        // A score of exactly 0.5 is accepted; a null or blank detected model normalizes to empty
        // and scores 0 against all candidates.
        return bestItem is null || bestSimilarity < MinConfidence
            ? new HardwareBenchmarkMatch { MatchedModel = null, BenchmarkScore = null }
            : new HardwareBenchmarkMatch { MatchedModel = bestItem.Model, BenchmarkScore = bestItem.BenchmarkScore };
    }

    private static readonly string[] NoiseTokens = { "(R)", "(TM)", "(C)", "CPU", "Processor", "GPU" };
    private const double MinConfidence = 0.5;

    /// <summary>
    /// حذف نشانه‌های ثبت تجاری و واژه‌های عمومی، برش فرکانس پس از @، یکی‌کردن فاصله‌ها و حروف کوچک.
    /// </summary>
    private static string Normalize(string? model)
    {
        if (model is null)
        {
            return string.Empty;
        }

        var result = model;
        foreach (var noise in NoiseTokens)
        {
            // Removal works on substrings and ignores case, so "Intel(R) Core(TM) i7-4770 CPU @
            // 3.40GHz" ends up as "intel core i7-4770" after the @ cut and space collapse below.
            result = result.Replace(noise, string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        // فرکانس اسمی («… @ 3.50GHz») از @ به بعد حذف می‌شود، پیش از یکی‌کردن فاصله‌ها.
        var frequencySign = result.IndexOf('@');
        if (frequencySign >= 0)
        {
            result = result[..frequencySign];
        }

        // Splitting on single spaces with RemoveEmptyEntries collapses runs of spaces, and
        // TrimEntries drops the padding left where noise tokens were removed.
        result = string.Join(' ', result.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return result.ToLowerInvariant();
    }

    private static double ComputeSimilarity(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0)
        {
            return 0.0; 
        }

        if (a == b)
        {
            return 1.0; 
        }

        // The token sets ignore repeated words. For "geforce gtx 1060" against "gtx 1060 6gb",
        // both sides share 1060 so there is no veto, containment fails, and Jaccard gives 2 of 4
        // tokens, 0.5, just enough to pass MinConfidence.
        var tokensA = a.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var tokensB = b.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

        if (tokensA.Count == 0 || tokensB.Count == 0)
        {
            return 0.0; 
        }

        // توکن‌های شماره‌دار مدل بر جاکارد غالب‌اند: اگر هر دو طرف چنین توکنی دارند و هیچ‌کدام
        // مشترک نیست، شباهت صفر است (مثلاً «RTX 5070 Super» در برابر «RTX 5080 Super»).
        var distinguishingA = tokensA.Where(IsDistinguishingToken).ToHashSet();
        var distinguishingB = tokensB.Where(IsDistinguishingToken).ToHashSet();
        if (distinguishingA.Count > 0 && distinguishingB.Count > 0 && !distinguishingA.Overlaps(distinguishingB))
        {
            return 0.0; 
        }

        // Containment scores 0.9, so "core i7-4770" inside "intel core i7-4770" outranks any token
        // overlap; it comes after the veto, so "rx 570" inside "rx 5700" is no match.
        if (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal))
        {
            return 0.9; 
        }

        var intersection = tokensA.Intersect(tokensB).Count();
        var union = tokensA.Union(tokensB).Count();

        return (double)intersection / union;
    }

    /// <summary>
    /// A token counts only with at least three characters and a digit: "i7" does not count, while
    /// "1060" and "6gb" do.
    /// </summary>
    private static bool IsDistinguishingToken(string token) =>
        token.Length >= 3 && token.Any(char.IsDigit);
}
