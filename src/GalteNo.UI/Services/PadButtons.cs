using System;

namespace GalteNo.UI.Services;

/// <summary>The gamepad buttons as reported by the controller state.</summary>
[Flags]
internal enum PadButtons : ushort
{
    None = 0,
    DpadUp = 1,
    DpadDown = 2,
    DpadLeft = 4,
    DpadRight = 8,
    Start = 16,
    Back = 32,
    /// <summary>
    /// The values 64, 128, 1024 and 2048 have no name here. Test with &amp;.
    /// </summary>
    LeftShoulder = 256,
    RightShoulder = 512,
    A = 4096,
    B = 8192,
    X = 16384,
    Y = 32768,
}
