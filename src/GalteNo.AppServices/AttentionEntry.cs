namespace GalteNo.AppServices;

/// <summary>One thing the tracker is still waiting on the user about.</summary>
public sealed record AttentionEntry(string Key, AttentionItem Item, DateTime FirstSeenUtc);
