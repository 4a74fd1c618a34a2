namespace GalteNo.Domain.Translation;

/// <summary>
/// متنی که دیده شده و در کدام بخش صفحه بوده — از OCR یا خواندن قاب زندهٔ بازی.
/// </summary>
public sealed record FoundText(NormalizedCaptureRegion Region, int Characters, double? Confidence);

/// <summary>
/// تشخیص نوار زیرنویس از متن دیده\u200cشده، برای پیشنهاد خودکار در صفحهٔ زیرنویس زنده.
/// خطوطی که زیر هم و در یک ستون\u200cاند یک دسته می\u200cشوند، و دسته\u200cای که بیشترین امتیاز را
/// بگیرد به عنوان نوار زیرنویس پیشنهاد می\u200cشود.
/// </summary>
public static class SubtitleAreaSuggester
{
    /// <summary>
    /// حاشیهٔ اطمینان هر سمت نوار پیشنهادی، نسبت به صفحه.
    /// </summary>
    private const double Margin = 0.012;

    /// <summary>
    /// نوار زیرنویس را از مکان همین متن‌های دیده‌شده بیرون می‌کشد. اگر متن مناسبی پیدا نشود
    /// null برمی‌گردد.
    /// </summary>
    public static NormalizedCaptureRegion? Suggest(IEnumerable<FoundText> found)
    {
        ArgumentNullException.ThrowIfNull(found);

        // Sorting by Top is required: stacking compares each line only with the last line of a
        // stack, which must be the lowest one so far. Short or low-confidence fragments and boxes
        // too thin or too tall are dropped before that step.
        var lines = found
            .Where(t => t.Characters >= 4 && t.Confidence is null or >= 35)
            .Where(t => t.Region.Width >= 0.04 && t.Region.Height is >= 0.008 and <= 0.25)
            .OrderBy(t => t.Region.Top)
            .ToList();
        if (lines.Count == 0)
        {
            return null;
        }

        // خطوطی که در امتداد عمود و در یک ستون زیر هم می\u200cآیند یک دسته می\u200cشوند؛
        // خطوط پراکنده هر کدام دستهٔ جداگانه\u200cای می\u200cمانند.
        var stacks = new List<List<FoundText>>();
        foreach (var line in lines)
        {
            // A line joins the first stack whose bottom line it fits under. If it fits none, it
            // starts a new stack, so every line ends up in exactly one stack.
            var joins = stacks.FirstOrDefault(stack => Joins(stack, line));
            if (joins is null)
            {
                stacks.Add([line]);
            }
            else
            {
                joins.Add(line);
            }
        }

        var best = stacks
            .Select(stack => (stack, score: Score(stack)))
            .OrderByDescending(x => x.score)
            .First();
        if (best.score <= 0)
        {
            return null;
        }

        // The margin is added around the union of the stack's boxes, so the band can extend
        // slightly past 0 or 1.
        var left = best.stack.Min(t => t.Region.Left) - Margin;
        var top = best.stack.Min(t => t.Region.Top) - Margin;
        var right = best.stack.Max(t => t.Region.Left + t.Region.Width) + Margin;
        var bottom = best.stack.Max(t => t.Region.Top + t.Region.Height) + Margin;

        return NormalizedCaptureRegion.FromCorners(left, top, right, bottom) with { Name = "پیشنهاد خودکار" };
    }

    private static bool Joins(List<FoundText> stack, FoundText line)
    {
        // خطوط زیرنویس در همان ستونند و نزدیک به هم (فاصلهٔ عمودی حداکثر ۱٫۲ برابر ارتفاع). خطی که
        // کنار ستون باشد، UI همسایه است، نه زیرنویس.
        var lower = stack[^1].Region;
        var gap = line.Region.Top - (lower.Top + lower.Height);
        var tolerance = Math.Max(lower.Height, line.Region.Height);
        var overlap = Math.Min(lower.Left + lower.Width, line.Region.Left + line.Region.Width)
            - Math.Max(lower.Left, line.Region.Left);

        // The line may begin up to 1.2 line-heights below the stack or overlap it by half a
        // height. For a height of 0.04, the gap must lie between -0.02 and 0.048, and the two
        // lines must also share some horizontal extent.
        return gap <= tolerance * 1.2 && gap >= -tolerance * 0.5 && overlap > 0;
    }

    private static double Score(List<FoundText> stack)
    {
        var characters = stack.Sum(t => t.Characters);
        var centerX = stack.Average(t => t.Region.Left + (t.Region.Width / 2));
        var centerY = stack.Average(t => t.Region.Top + (t.Region.Height / 2));
        var spread = stack.Max(t => t.Region.Left + t.Region.Width) - stack.Min(t => t.Region.Left);

        // زیرنویس در نیمهٔ پایین و ترجیحاً میانهٔ صفحه است؛ متن نیمهٔ بالا می\u200cتواند
        // عنوان مأموریت یا سرصفحهٔ جدول باشد. هیچ\u200cکدام را حذف نمی\u200cکنیم، فقط پایین را بهتر می\u200cدانیم.
        var depth = Math.Max(0.15, (centerY - 0.35) / 0.65);
        var middle = 1 - Math.Min(1, Math.Abs(centerX - 0.5) * 1.6);
        var spanning = Math.Min(1, spread / 0.35);

        // The square root keeps one long block from outweighing placement. For example, 16
        // characters centred at x 0.5 and y 0.85 across a 0.35 spread score 4 × 0.77 × 1 × 1 ≈
        // 3.08.
        return Math.Sqrt(characters) * depth * (0.4 + (0.6 * middle)) * (0.5 + (0.5 * spanning));
    }
}
