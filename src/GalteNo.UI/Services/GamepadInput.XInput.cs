using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace GalteNo.UI.Services;

/// <summary>
/// XInput, polled about 60 times a second through direct P/Invoke. A pad that drops
/// mid-session is quiet rather than broken, and a missing XInput library switches the
/// input off for good (_unavailable).
/// </summary>
internal sealed class GamepadInput : IDisposable
{
    private readonly PadMapper _mapper = new();
    /// <summary>
    /// 16 ms is roughly 60 Hz. DispatcherTimer ticks on the dispatcher thread, so Action handlers
    /// run there too.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _slot = -1;                     // which XInput user index we claimed
    private bool _unavailable;
    private long _lastProbe;
    private long _buzzUntil;

    public GamepadInput() => _timer.Tick += (_, _) => Poll();

    public event EventHandler<BpAction>? Action;

    public bool IsConnected => _slot >= 0;

    public void Start() => _timer.Start();
    public void Stop()
    {
        _timer.Stop();
        Buzz(0, 0);                             // never leave the motors running
    }

    /// <summary>
    /// Drive both rumble motors at the same strength for the given milliseconds. Quietly
    /// does nothing with no pad connected or after _unavailable has tripped.
    /// </summary>
    public void Buzz(double strength, int milliseconds)
    {
        // Stop calls Buzz(0, 0), which is likewise a no-op when no pad is connected.
        if (_slot < 0 || _unavailable) { return; }
        try
        {
            // Out-of-range strengths are clamped; 0.5 gives 32767 on each motor.
            var motor = (ushort)(Math.Clamp(strength, 0, 1) * ushort.MaxValue);
            var vibration = new Vibration { Left = motor, Right = motor };
            XInputSetState((uint)_slot, ref vibration);
            // Zero or negative milliseconds sets no end time, so the motors keep the new strength
            // until the next Buzz.
            _buzzUntil = milliseconds > 0 ? _clock.ElapsedMilliseconds + milliseconds : 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            _unavailable = true;
        }
    }

    private void Poll()
    {
        if (_unavailable) { return; }
        var now = _clock.ElapsedMilliseconds;
        // Silence the motors once the requested buzz has run its time.
        if (_buzzUntil != 0 && now >= _buzzUntil) { _buzzUntil = 0; Buzz(0, 0); }

        try
        {
            if (_slot < 0)
            {
                // Probe for a controller at most once every half second.
                if (now - _lastProbe < 500) { return; }
                _lastProbe = now;
                // XInput has four user slots, 0–3; the first that answers with 0 (success) is
                // claimed.
                for (uint index = 0; index < 4; index++)
                {
                    if (XInputGetState(index, out _) != 0) { continue; }
                    _slot = (int)index;
                    break;
                }
                if (_slot < 0) { return; }
            }

            if (XInputGetState((uint)_slot, out var state) != 0)
            {
                _slot = -1;                     // unplugged; go back to probing
                return;
            }

            // Only the buttons and left stick are used; triggers and the right stick are ignored.
            var reading = new PadReading((PadButtons)state.Gamepad.Buttons, state.Gamepad.ThumbLX, state.Gamepad.ThumbLY);
            foreach (var action in _mapper.Map(reading, now))
            {
                Action?.Invoke(this, action);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            _unavailable = true;
            // The flag makes later Start calls harmless, because Poll then returns at once.
            _timer.Stop();
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The library is resolved on first call, so a missing DLL shows up as the exceptions caught in
    /// Poll and Buzz.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState(uint index, out State state);

    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
    private static extern uint XInputSetState(uint index, ref Vibration vibration);

    /// <summary>
    /// Field order and types must match the native XInput structures for marshaling; reordering
    /// corrupts the readings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct State
    {
        public uint PacketNumber;
        public Gamepad Gamepad;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Gamepad
    {
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Vibration
    {
        public ushort Left;
        public ushort Right;
    }
}
