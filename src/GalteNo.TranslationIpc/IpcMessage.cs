using GalteNo.Domain.Translation;

namespace GalteNo.TranslationIpc;

/// <summary>
/// One frame on the pipe. Type says which of the optional fields are filled; Id correlates a
/// request with its reply, and 0 marks a push from the agent.
/// </summary>
public sealed record IpcMessage
{
    public IpcMessageType Type { get; init; }
    public long Id { get; init; }
    public SessionParameters? Session { get; init; }
    public TranslationAgentState? State { get; init; }
    public int? ProcessId { get; init; }
    public CacheBatch? Cache { get; init; }
    public GlossaryBatch? Glossary { get; init; }
    public string Style { get; init; } = string.Empty;
    public string Notice { get; init; } = string.Empty;
    public IReadOnlyList<ProviderUsageDto>? Usage { get; init; }
    public NormalizedCaptureRegion? Region { get; init; }
    public CaptureAreas? Areas { get; init; }
    public AreaProfiles? Profiles { get; init; }
    public AppearanceSnapshot? Appearance { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}
