// The website's /login carries a same-site redirect in its query string. Reading
// it is a pure function here, so its cases can be unit-tested.
namespace GalteNo.AppServices;

public static class WebLoginRedirect
{
    /// <summary>
    /// The redirect carried by a `/login?redirect=…` URI, or null when the URI is
    /// not a login navigation at all. A login with no usable redirect still yields
    /// `/`: landing back on login would start the loop again.
    /// </summary>
    public static string? TryGetTarget(string uri, string websiteBaseUrl)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            || !Uri.TryCreate(websiteBaseUrl, UriKind.Absolute, out var website))
        {
            return null;
        }

        // Scheme, host and port must all match, so http versus https, or another port, is a
        // different site.
        if (!string.Equals(parsed.Scheme, website.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(parsed.Host, website.Host, StringComparison.OrdinalIgnoreCase)
            || parsed.Port != website.Port)
        {
            return null;
        }

        // "/login/" counts as login too; the path is compared without case.
        if (!string.Equals(parsed.AbsolutePath.TrimEnd('/'), "/login", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Reaching here always yields a non-null target, "/" at worst.
        return Sanitize(ReadQueryValue(parsed.Query, "redirect"));
    }

    /// <summary>
    /// A redirect may only be a path on the website. Anything else — another host,
    /// a protocol-relative `//`, a `/login` loop, nothing at all — becomes `/`.
    /// </summary>
    public static string Sanitize(string? raw)
    {
        // A backslash or control character is rejected outright. Any value not starting with a
        // single "/" becomes "/".
        if (string.IsNullOrWhiteSpace(raw) || !raw.StartsWith('/') || raw.StartsWith("//", StringComparison.Ordinal)
            || raw.Contains('\\', StringComparison.Ordinal) || raw.Contains('\n', StringComparison.Ordinal)
            || raw.Contains('\r', StringComparison.Ordinal) || raw.Contains('\t', StringComparison.Ordinal))
        {
            return "/";
        }

        // Query and fragment are cut off only for the loop check; the raw value, with its query,
        // is what gets returned. "/login/?x=1" still maps to "/".
        var path = raw.Split('?', '#')[0].TrimEnd('/');
        return string.Equals(path, "/login", StringComparison.OrdinalIgnoreCase) ? "/" : raw;
    }

    private static string? ReadQueryValue(string query, string name)
    {
        if (string.IsNullOrEmpty(query))
        {
            return null;
        }

        // The first matching key wins, so "redirect=/a&redirect=/b" yields "/a".
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=', StringComparison.Ordinal);
            var key = Uri.UnescapeDataString(equals < 0 ? pair : pair[..equals]);
            if (!string.Equals(key, name, StringComparison.Ordinal))
            {
                continue;
            }

            // A bare "redirect" with no "=" gives an empty string, which Sanitize turns into "/".
            // "+" becomes a space before unescaping, so "%2B" survives as "+".
            return equals < 0 ? string.Empty : Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
        }

        return null;
    }
}
