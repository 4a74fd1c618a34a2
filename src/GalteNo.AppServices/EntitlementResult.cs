using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

public sealed record EntitlementResult(EntitlementOutcome Outcome, DownloadBox? Box, string Message)
{
    /// <summary>True when the resolved outcome lets the user proceed to play or download.</summary>
    public bool CanProceed => Outcome is EntitlementOutcome.Granted or EntitlementOutcome.NotRequired;
}
