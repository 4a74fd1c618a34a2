/*
 * Parses launcher version text into a four-part Version, accepting a leading v and ignoring any
 * suffix after - or +, and compares two such strings so that text it cannot parse never counts as
 * newer.
 */
using System;

namespace GalteNo.AppServices;

// 启动器版本号解析与比较
public static class LauncherVersion
{
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;
        // TrimStart removes every leading v or V, so vV1.2 also parses as 1.2.
        var core = text.Trim().TrimStart('v', 'V');
        // 去掉预发布/构建后缀
        var cut = core.IndexOfAny(new[] { '-', '+' });
        if (cut >= 0) core = core.Substring(0, cut);
        if (!Version.TryParse(core, out var parsed)) return false;
        if (parsed.Major < 0) return false;
        // An absent build or revision (-1) becomes 0, so 1.2 and 1.2.0 compare equal.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }

    public static bool IsNewer(string? candidate, string? current)
        => TryParse(candidate, out var c) && TryParse(current, out var cur) && c > cur;
}
