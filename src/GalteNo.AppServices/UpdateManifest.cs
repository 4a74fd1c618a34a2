/*
 * Turns a JSON release manifest into a list of launcher releases, then picks the best update from
 * it. Parse walks the releases array and hands each entry to ReadRelease, which drops entries
 * without a usable version. A package is attached only when its URL passes IsAllowedUrl, its
 * sha256 is exactly 64 hex characters and its size is positive. An optional delta is checked the
 * same way in ReadDelta. NewestAfter then scans the parsed releases, skipping those without a
 * package and, unless asked, beta ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalteNo.AppServices;

// 启动器更新清单
// {
//   "releases": [
//     { "version": "1.0.1", "date": "2026-07-01", "notes": ["..."],
//       "package": { "url": "https://.../lorvedex-ui-1.0.1.zip", "sha256": "...", "size": 9999999 } }
//   ]
// }
public sealed class UpdateManifest
{
    private UpdateManifest(IReadOnlyList<LauncherRelease> releases) => Releases = releases;

    public IReadOnlyList<LauncherRelease> Releases { get; }

    /// <summary>
    /// Accepts absolute https URLs, and plain http only when the host is loopback, such as
    /// localhost; http to any other host is rejected.
    /// </summary>
    public static bool IsAllowedUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));

    public static UpdateManifest? Parse(string json)
    {
        try
        {
            // Strips a leading byte-order mark before parsing.
            using var doc = JsonDocument.Parse(json.TrimStart('\uFEFF'));
            // A root that is not an object, or that has no releases array, yields null in the same
            // way as malformed JSON.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("releases", out var arr)
                || arr.ValueKind != JsonValueKind.Array) return null;

            var list = new List<LauncherRelease>();
            foreach (var item in arr.EnumerateArray())
            {
                // Invalid entries are skipped rather than failing the whole manifest, so the list
                // may end up empty.
                var release = ReadRelease(item);
                if (release != null) list.Add(release);
            }
            return new UpdateManifest(list);
        }
        catch (JsonException)
        {
            // Only JsonException becomes null; other exceptions propagate, such as the one from a
            // null json argument.
            return null;
        }
    }

    // 在 currentVersion 之后、带安装包的版本里挑最新一个
    // includeBeta：true 时 beta 也算，false 时只看稳定版
    public LauncherRelease NewestAfter(string currentVersion, bool includeBeta = false)
    {
        LauncherRelease best = null;
        // A candidate must already beat currentVersion, so best stays null when nothing qualifies,
        // including when currentVersion does not parse. With current 1.0.0 and releases 1.0.1 and
        // 1.2.0, the result is 1.2.0.
        var bestVersion = new Version(0, 0, 0);
        foreach (var r in Releases)
        {
            if (r.Package == null) continue;
            if (r.IsBeta && !includeBeta) continue;
            // Only a strictly greater version replaces best, so between equal versions such as
            // v1.2 and 1.2.0 the first one listed wins.
            if (LauncherVersion.IsNewer(r.Version, currentVersion) && LauncherVersion.TryParse(r.Version, out var v) && v > bestVersion)
            {
                best = r;
                bestVersion = v;
            }
        }
        return best;
    }

    private static LauncherDeltaPackage ReadDelta(JsonElement package)
    {
        // The delta is optional; if it is missing or any field is invalid, this returns null and
        // the full package is still kept.
        if (!package.TryGetProperty("delta", out var delta) || delta.ValueKind != JsonValueKind.Object) return null;
        var from = delta.TryGetProperty("from", out var fromElement) && fromElement.ValueKind == JsonValueKind.String ? fromElement.GetString() : null;
        var url = delta.TryGetProperty("url", out var urlElement) && urlElement.ValueKind == JsonValueKind.String ? urlElement.GetString() : null;
        var sha = delta.TryGetProperty("sha256", out var shaElement) && shaElement.ValueKind == JsonValueKind.String ? shaElement.GetString() : null;
        // A missing or non-integer size becomes 0, which the check below rejects.
        var size = delta.TryGetProperty("size", out var sizeElement) && sizeElement.ValueKind == JsonValueKind.Number && sizeElement.TryGetInt64(out var parsedSize) ? parsedSize : 0;
        if (!LauncherVersion.TryParse(from, out _) || !IsAllowedUrl(url) || sha == null || !Hex64.IsMatch(sha) || size <= 0) return null;
        return new LauncherDeltaPackage(from, url, sha.ToLowerInvariant(), size);
    }

    private static LauncherRelease ReadRelease(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty("version", out var ver)
            || ver.ValueKind != JsonValueKind.String
            || !LauncherVersion.TryParse(ver.GetString(), out _))
        {
            return null;
        }

        // A missing or unparseable date falls back to DateOnly.MinValue instead of dropping the
        // release.
        var date = DateOnly.MinValue;
        if (item.TryGetProperty("date", out var dateEl)
            && dateEl.ValueKind == JsonValueKind.String
            && DateOnly.TryParse(dateEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
        {
            date = parsedDate;
        }

        var notes = new List<string>();
        if (item.TryGetProperty("notes", out var notesEl) && notesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var n in notesEl.EnumerateArray())
                if (n.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(n.GetString()))
                    notes.Add(n.GetString().Trim());
        }

        LauncherPackage package = null;
        if (item.TryGetProperty("package", out var pkg) && pkg.ValueKind == JsonValueKind.Object)
        {
            var url = pkg.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            var sha = pkg.TryGetProperty("sha256", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
            var size = pkg.TryGetProperty("size", out var z) && z.ValueKind == JsonValueKind.Number && z.TryGetInt64(out var n) ? n : 0;
            // A failed check leaves package null, but the release is still kept; NewestAfter skips
            // it.
            if (IsAllowedUrl(url) && sha != null && Hex64.IsMatch(sha) && size > 0)
                package = new LauncherPackage(url, sha.ToLowerInvariant(), size, ReadDelta(pkg));
        }

        var channel = item.TryGetProperty("channel", out var ch) && ch.ValueKind == JsonValueKind.String ? ch.GetString() : null;
        // Beta becomes beta; a whitespace-only channel is not empty, so it ends up as an empty
        // string rather than stable.
        channel = string.IsNullOrEmpty(channel) ? "stable" : channel.Trim().ToLowerInvariant();

        // Stores the trimmed original text, not the normalized Version.
        return new LauncherRelease(ver.GetString().Trim(), date, notes, package, channel);
    }

    private static readonly Regex Hex64 = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
