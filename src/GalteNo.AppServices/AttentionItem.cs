/*
 * Immutable value holding one item's kind, content id, text, severity and optional operation id.
 */
namespace GalteNo.AppServices;

public sealed record AttentionItem(
    AttentionKind Kind,
    int ContentId,
    string Title,
    string Message,
    int Severity,
    Guid? OperationId = null);
