/*
 * Groups titled download links into boxes with derived purchase URL and total size.
 */
using System.Linq;
using GalteNo.Domain.Enums;

namespace GalteNo.Domain.Content;

public sealed class DownloadBox
{
    public required string Title { get; init; }

    public string? Description { get; init; }

    public DownloadBoxType BoxType { get; init; }

    public required bool IsPurchaseRequired { get; init; }

    /// <summary>
    /// Returns a URL only when purchase is required, taken from the first link; with no links it is
    /// null.
    /// </summary>
    public string? PurchaseUrl => IsPurchaseRequired
        ? Links.Count > 0
            ? Links[0].Url
            : null
        : null;

    public IReadOnlyList<DownloadLink> Links { get; init; } = [];

    /// <summary>
    /// Sums SizeMb over every link; an empty Links list gives 0.
    /// </summary>
    public double TotalSizeMb => Links.Sum(static link => link.SizeMb);
}

public sealed class DownloadLink
{
    public required string Title { get; init; }

    public required double SizeMb { get; init; }

    public required string Url { get; init; }
}
