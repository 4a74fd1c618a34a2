/*
 * Covers hotkey gestures and the per-action binding set. The cases parse typed gesture text, write
 * it back in a fixed modifier order, store only the bindings that differ from the defaults, and
 * check that each binding is usable and not shared with another action.
 */
using GalteNo.Domain.Translation;

namespace GalteNo.Tests.Domain;

public class TranslationHotkeysTests
{
    private const uint CtrlShift = HotkeyGesture.Ctrl | HotkeyGesture.Shift;

    [Fact]
    public void Every_action_has_a_distinct_valid_default()
    {
        // The defaults raise no problems and serialise to null, meaning there is nothing to store.
        Assert.Empty(TranslationHotkeys.Default.Validate());
        Assert.Null(TranslationHotkeys.Default.Serialize());
    }

    /// <summary>
    /// Spaces and letter case are ignored, modifiers accept aliases in any order, and a function
    /// key may stand alone with no modifier mask.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+M", CtrlShift, 0x4Du)]
    [InlineData(" shift + control + m ", CtrlShift, 0x4Du)]
    [InlineData("F9", 0u, 0x78u)]
    [InlineData("Alt+Win+Num5", HotkeyGesture.Alt | HotkeyGesture.Win, 0x65u)]
    [InlineData("Windows+pageup", HotkeyGesture.Win, 0x21u)]
    public void TryParse_reads_modifiers_in_any_order_and_one_key(string text, uint modifiers, uint key)
    {
        Assert.True(HotkeyGesture.TryParse(text, out var gesture));
        Assert.Equal(new HotkeyGesture(modifiers, key), gesture);
    }

    /// <summary>
    /// Text with no key, two keys, an unknown name or a raw hex code is rejected. So a gesture
    /// whose Text falls back to hex does not parse back.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Ctrl+Foo")]
    [InlineData("Ctrl+0x07")]
    public void TryParse_rejects_what_is_not_one_known_key(string text) =>
        Assert.False(HotkeyGesture.TryParse(text, out _));

    [Fact]
    public void Text_writes_modifiers_in_reading_order_and_parses_back()
    {
        // The four flags are given out of order, and Text always writes Ctrl, Alt, Shift, Win and
        // then the key name.
        var all = new HotkeyGesture(HotkeyGesture.Win | HotkeyGesture.Shift | HotkeyGesture.Alt | HotkeyGesture.Ctrl, 0xBB);
        Assert.Equal("Ctrl+Alt+Shift+Win+Plus", all.Text);
        Assert.True(HotkeyGesture.TryParse(all.Text, out var back));
        Assert.Equal(all, back);
        Assert.Equal("Ctrl+0x07", new HotkeyGesture(HotkeyGesture.Ctrl, 0x07).Text);
    }

    [Fact]
    public void Only_changed_bindings_are_stored_and_bad_entries_keep_defaults()
    {
        // Only the one changed action is serialised, in the Action=Gesture form.
        var hotkeys = TranslationHotkeys.Default.With(TranslationHotkeyAction.Toggle, new HotkeyGesture(0, 0x78));
        Assert.Equal("Toggle=F9", hotkeys.Serialize());

        // Action names ignore case. An unknown action, an unparsable gesture, a numeric action, an
        // empty name and an entry without '=' are each dropped, while the valid entry still
        // applies. Text that is only whitespace returns the Default instance itself.
        var parsed = TranslationHotkeys.Parse("toggle=F9; Bogus=F1; FontSmaller=Ctrl+Nope; 99=F2; =F3; Help");
        Assert.Equal(new HotkeyGesture(0, 0x78), parsed[TranslationHotkeyAction.Toggle]);
        Assert.Equal("Toggle=F9", parsed.Serialize());
        Assert.Same(TranslationHotkeys.Default, TranslationHotkeys.Parse(" "));
    }

    /// <summary>
    /// A bare function key is allowed, but a bare letter or an unnamed key is flagged. A gesture
    /// equal to ClearAreas' default flags both actions that now share it.
    /// </summary>
    [Theory]
    [InlineData(0u, 0x78u, "")]                    // F9 may stand alone
    [InlineData(0u, 0x41u, "Toggle")]              // a bare letter may not
    [InlineData(HotkeyGesture.Ctrl, 0x07u, "Toggle")] // a key with no name
    [InlineData(CtrlShift, 0x44u, "Toggle|ClearAreas")] // ClearAreas' default
    public void Validate_flags_unusable_bindings(uint modifiers, uint key, string expected)
    {
        var problems = TranslationHotkeys.Default
            .With(TranslationHotkeyAction.Toggle, new HotkeyGesture(modifiers, key))
            .Validate();
        // The problem keys are sorted so the joined string does not depend on dictionary order.
        Assert.Equal(expected, string.Join('|', problems.Keys.Order()));
    }
}
