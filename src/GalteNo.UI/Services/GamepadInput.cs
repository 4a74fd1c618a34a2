using System.Windows.Threading;

namespace GalteNo.UI.Services;

/// <summary>One sample of the pad: buttons plus the left stick, -32768..32767.</summary>
internal readonly record struct PadReading(PadButtons Buttons, short StickX, short StickY);

/// <summary>
/// Turns successive pad samples into actions: a fresh press of a button, or a direction
/// held past a push threshold.
///
/// Sticks give no edge, so a push is a level — held, it would fire every frame and the
/// cursor would race across the screen. The first move out of the dead zone fires at
/// once (the cursor lands where the stick pointed); holding re-fires only after a pause
/// and at a steady rate. Releasing re-arms the initial move.
///
/// Buttons are edges: fired once on the press, never while held, never on release.
/// </summary>
internal sealed class PadMapper
{
    /// <summary>
    /// About 52% of full tilt (17000 / 32767), so a light brush of the stick does not move the
    /// cursor.
    /// </summary>
    private const int StickPush = 17000;            // past XInput's 7849 dead zone
    private const long FirstRepeatMs = 380;         // how long a held direction rests first
    private const long RepeatMs = 120;              // then how often it fires

    private PadButtons _before;
    private BpAction? _direction;
    private long _directionSince;
    private long _lastRepeat;

    public List<BpAction> Map(PadReading now, long nowMs)
    {
        // Capacity 2 covers the common case of one button press plus one direction.
        var actions = new List<BpAction>(2);
        // Only buttons down now and not in the previous sample: before A, now A|B gives B alone.
        // Releases never fire.
        var pressed = now.Buttons & ~_before;
        _before = now.Buttons;

        Once(pressed, PadButtons.A, BpAction.Accept, actions);
        Once(pressed, PadButtons.B, BpAction.Back, actions);
        Once(pressed, PadButtons.Y, BpAction.Help, actions);
        Once(pressed, PadButtons.X, BpAction.Search, actions);
        Once(pressed, PadButtons.Start, BpAction.Menu, actions);
        Once(pressed, PadButtons.LeftShoulder, BpAction.PageLeft, actions);
        Once(pressed, PadButtons.RightShoulder, BpAction.PageRight, actions);

        var direction = DirectionOf(now);
        // Clearing the direction re-arms it, so the next push fires immediately.
        if (direction is null)
        {
            _direction = null;
            return actions;
        }

        // Any change, including from one direction straight to another, fires at once and restarts
        // the delay.
        if (direction != _direction)
        {
            _direction = direction;
            _directionSince = nowMs;
            _lastRepeat = nowMs;
            actions.Add(direction.Value);
        }
        else if (nowMs - _directionSince >= FirstRepeatMs && nowMs - _lastRepeat >= RepeatMs)
        {
            // Held from t=0 with 16 ms polls: fires at 0, then about 384, 512, 640 ms, and so on.
            _lastRepeat = nowMs;
            actions.Add(direction.Value);
        }
        return actions;
    }

    private static void Once(PadButtons pressed, PadButtons button, BpAction action, List<BpAction> into)
    {
        if ((pressed & button) != 0) { into.Add(action); }
    }

    /// <summary>The d-pad wins over the stick; on the stick the larger axis wins.</summary>
    private static BpAction? DirectionOf(PadReading now)
    {
        // With several d-pad buttons held, up beats down beats left beats right.
        if ((now.Buttons & PadButtons.DpadUp) != 0) { return BpAction.Up; }
        if ((now.Buttons & PadButtons.DpadDown) != 0) { return BpAction.Down; }
        if ((now.Buttons & PadButtons.DpadLeft) != 0) { return BpAction.Left; }
        if ((now.Buttons & PadButtons.DpadRight) != 0) { return BpAction.Right; }

        if (Math.Abs((int)now.StickX) < StickPush && Math.Abs((int)now.StickY) < StickPush) { return null; }
        // Equal magnitudes go to the vertical axis. Positive Y is up, so X=20000, Y=-20000 gives
        // Down.
        return Math.Abs((int)now.StickX) > Math.Abs((int)now.StickY)
            ? now.StickX > 0 ? BpAction.Right : BpAction.Left
            : now.StickY > 0 ? BpAction.Up : BpAction.Down;
    }
}
