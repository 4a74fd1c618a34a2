using System;

namespace GalteNo.AppServices;

/// <summary>
/// Pure decisions behind the website-unavailable experience.
/// </summary>
public static class ShellStateLogic
{
    /// <summary>
    /// Null means keep the current state. A failed navigation is Offline only for a known network
    /// error name and Failed for any other name, including none.
    /// </summary>
    public static ShellState? FromNavigation(bool success, string? webErrorName, int? httpStatus)
    {
        if (!success)
        {
            if (webErrorName == "OperationCanceled")
            {
                // This app cancels navigation events of its own (empty download URLs, for one);
                // the resulting cancellation must not blank the shell.
                return null;
            }

            return NetworkErrors.Contains(webErrorName ?? "") ? ShellState.Offline : ShellState.Failed;
        }

        // Any 5xx answer shows as ServerError; other statuses, and a missing one, count as Online
        // because the page did load.
        return httpStatus is >= 500 and <= 599 ? ShellState.ServerError : ShellState.Online;
    }

    /// <summary>
    /// <paramref name="alreadyReloadedForThisOutage"/> consumes the one remount a single outage gets.
    /// </summary>
    public static bool ShouldReloadOnRecovery(
        ShellState current,
        bool connectivityRestored,
        bool alreadyReloadedForThisOutage) =>
        connectivityRestored && !alreadyReloadedForThisOutage && current is ShellState.Offline or ShellState.Failed
        or ShellState.ServerError;

    /// <summary>
    /// Scheme + host + port must match the website's, so a subdomain or another scheme will not pass.
    /// </summary>
    public static bool IsTrustedBridgeOrigin(string? sourceUri, string websiteBaseUrl) =>
        Uri.TryCreate(sourceUri, UriKind.Absolute, out var source) &&
        Uri.TryCreate(websiteBaseUrl, UriKind.Absolute, out var trusted) &&
        string.Equals(source.Scheme, trusted.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(source.Host, trusted.Host, StringComparison.OrdinalIgnoreCase) &&
        source.Port == trusted.Port;

    /// <summary>WebView2's CORE_WEBVIEW_NAVIGATION_ERROR_CODE names for an unreachable site.</summary>
    private static readonly System.Collections.Generic.HashSet<string> NetworkErrors = new(StringComparer.Ordinal)
    {
        "Disconnected",
        "CannotConnect",
        "HostNameNotResolved",
        "ServerUnreachable",
        "Timeout",
        "ConnectionAborted",
        "ConnectionReset",
    };
}
