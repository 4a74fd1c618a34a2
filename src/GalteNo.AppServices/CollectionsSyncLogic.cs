using System.Text.Json;
using GalteNo.Domain.Library;

namespace GalteNo.AppServices;

/// <summary>What a collections sync should do given the two copies' state.</summary>
public enum CollectionsSyncAction
{
    /// <summary>Both copies agree; nothing to do.</summary>
    Nothing,

    /// <summary>Adopt the account copy locally.</summary>
    Pull,

    /// <summary>Upload the device copy to the account.</summary>
    Push,

    /// <summary>Both have lists but only the account ever stamped: fold the device's into the account's.</summary>
    Merge,
}

/// <summary>
/// The decisions of collection syncing, side-effect free. A device copy owned by another
/// account is never pushed: it is adopted instead.
/// </summary>
public static class CollectionsSyncLogic
{
    /// <summary>The one decision rule.</summary>
    /// <param name="localCount">Device collections.</param>
    /// <param name="localUpdatedAtUtc">The device stamp, when one was set.</param>
    /// <param name="localOwner">Whose copy the device holds; <c>null</c> when no owner is recorded.</param>
    /// <param name="remoteCount">Account collections.</param>
    /// <param name="remoteUpdatedAtUtc">The account stamp; <c>null</c> when never uploaded.</param>
    /// <param name="accountMobile">The signed-in mobile.</param>
    public static CollectionsSyncAction Decide(
        int localCount,
        DateTime? localUpdatedAtUtc,
        string? localOwner,
        int remoteCount,
        DateTime? remoteUpdatedAtUtc,
        string accountMobile)
    {
        // A device copy that is not the signed-in account's is never pushed: it is adopted.
        if (localOwner is not null && !string.Equals(localOwner, accountMobile, StringComparison.Ordinal))
        {
            return CollectionsSyncAction.Pull;
        }
        // The account was never uploaded, so the device copy is pushed if it has any lists.
        if (remoteUpdatedAtUtc is null)
        {
            return localCount > 0
                ? CollectionsSyncAction.Push
                : CollectionsSyncAction.Nothing;
        }
        if (localUpdatedAtUtc is null)
        {
            // The account has a stamp, the device never stamped: device lists merge up
            // into the account's; otherwise whichever side has lists wins.
            return localCount == 0
                ? remoteCount <= 0 ? CollectionsSyncAction.Nothing : CollectionsSyncAction.Pull
                : remoteCount == 0
                    ? CollectionsSyncAction.Push
                    : CollectionsSyncAction.Merge;
        }
        // With both stamps present the later one wins, and equal stamps mean nothing to do. The
        // counts are not consulted here, so a newer empty copy wins over a fuller older one.
        if (remoteUpdatedAtUtc > localUpdatedAtUtc)
        {
            return CollectionsSyncAction.Pull;
        }
        return remoteUpdatedAtUtc < localUpdatedAtUtc
            ? CollectionsSyncAction.Push
            : CollectionsSyncAction.Nothing;
    }

    /// <summary>
    /// Folds two copies into one: remote lists in order first, then the local ones whose ids
    /// the remote never had.
    /// </summary>
    public static IReadOnlyList<CollectionDefinition> Merge(
        IReadOnlyList<CollectionDefinition> remote,
        IReadOnlyList<CollectionDefinition> local)
    {
        // Ids are matched ordinally. On a shared id the remote entry wins whole and the local one
        // is discarded. For example, remote [a,b] and local [b,c] gives [a,b,c] with the remote b.
        HashSet<string> known = remote.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        return remote.Concat(local.Where(c => !known.Contains(c.Id))).ToList();
    }

    /// <summary>The wire shape the account copy carries: the stored form, camelCased.</summary>
    public static string ToJson(IEnumerable<CollectionDefinition> collections) =>
        JsonSerializer.Serialize(
            collections.Select(c => new Wire(c.Id, c.Name, c.Filter, c.Search, c.GameIds?.ToList())).ToList(),
            Json);

    /// <summary>Parses an account copy back, skipping entries without an id or name.</summary>
    public static IReadOnlyList<CollectionDefinition> FromJson(string? json)
    {
        try
        {
            // A null input parses as an empty list. Malformed JSON also yields an empty list,
            // which is indistinguishable from an account with no collections.
            return (JsonSerializer.Deserialize<List<Wire>>(json ?? "[]", Json) ?? [])
                .Where(w => !string.IsNullOrWhiteSpace(w.Id) && !string.IsNullOrWhiteSpace(w.Name))
                .Select(w => new CollectionDefinition(
                    w.Id,
                    w.Name.Trim(),
                    string.IsNullOrWhiteSpace(w.Filter) ? "All" : w.Filter,
                    string.IsNullOrWhiteSpace(w.Search) ? null : w.Search,
                    w.GameIds?.Distinct().ToList()))
                .ToList();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Wire(string Id, string Name, string Filter, string? Search, List<int>? GameIds);
}
