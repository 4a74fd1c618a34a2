namespace GalteNo.UI.Views.Modal;

/// <summary>Severity used to colour the message and action buttons.</summary>
public enum MessageKind
{
    /// <summary>
    /// The value 1 differs from ModalStatusKind (Question vs Success), so never cast between the
    /// two.
    /// </summary>
    Info,
    Question,
    Warning,
    Error,
}

/// <summary>Severity of a status line shown inside a dialog.</summary>
public enum ModalStatusKind
{
    Info,
    Success,
    Warning,
    Error,
}
