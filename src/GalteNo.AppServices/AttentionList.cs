/*
 * Immutable value pairing a read-only list of items with a separate count of hidden ones.
 */
namespace GalteNo.AppServices;

public sealed record AttentionList(IReadOnlyList<AttentionItem> Items, int HiddenCount);
