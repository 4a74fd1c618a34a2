namespace GalteNo.UI.Services;

/// <summary>A gamepad action the rest of the UI reacts to.</summary>
public enum BpAction
{
    /// <summary>
    /// These values do not match the PadButtons bits, so map each button explicitly.
    /// </summary>
    Up,
    Down,
    Left,
    Right,
    Accept,
    Back,
    Help,
    Search,
    Menu,
    PageLeft,
    PageRight,
}

/// <summary>The short cues used while Big Picture is active.</summary>
public enum BpSound
{
    Move,
    Choose,
    Back,
    Enter,
}
