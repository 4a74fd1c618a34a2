namespace GalteNo.Common.Results;

/// <summary>A failure: a stable code that callers compare, and a message for the user.</summary>
public sealed record Error(string Code, string Message);
