using System;

namespace GalteNo.UI.Services;

/// <summary>Exposes the launcher-wide Big Picture interface state for presentation clients.</summary>
public interface IBigPictureMode
{
    /// <summary>True while the focus shell currently owns the interface.</summary>
    bool IsActive { get; }

    /// <summary>Raised after every state transition.</summary>
    event EventHandler Changed;

    /// <summary>Raised before the focus shell is shown.</summary>
    event EventHandler Entering;

    /// <summary>Raised before the focus shell is torn down.</summary>
    event EventHandler Leaving;

    /// <summary>Enters the focus interface.</summary>
    void Enter();

    /// <summary>Leaves the focus interface and returns to the mouse interface.</summary>
    void Exit();
}
