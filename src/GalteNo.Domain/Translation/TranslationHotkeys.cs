namespace GalteNo.Domain.Translation;

/// <summary>
/// One key with the modifiers that must be held with it.
/// <list type="bullet">
/// <item><description><paramref name="VirtualKey"/> is the Windows virtual-key code.</description></item>
/// <item><description>
/// <paramref name="Modifiers"/> is a bit set of <see cref="Alt"/>,
/// <see cref="Ctrl"/>, <see cref="Shift"/> and <see cref="Win"/>.
/// </description></item>
/// </list>
/// </summary>
public sealed record HotkeyGesture(uint Modifiers, uint VirtualKey)
{
    public const uint Alt = 1;
    public const uint Ctrl = 2;
    public const uint Shift = 4;
    public const uint Win = 8;

    /// <summary>The key with its modifiers, in the reading order: Ctrl+Alt+Shift+Win+key.</summary>
    public string Text
    {
        get
        {
            var parts = new List<string>(5);
            if ((Modifiers & Ctrl) != 0)
            {
                parts.Add("Ctrl");
            }

            if ((Modifiers & Alt) != 0)
            {
                parts.Add("Alt");
            }

            if ((Modifiers & Shift) != 0)
            {
                parts.Add("Shift");
            }

            if ((Modifiers & Win) != 0)
            {
                parts.Add("Win");
            }

            // A key missing from the table shows as hex, such as "0x07", which TryParse then
            // cannot read back.
            parts.Add(NameByKey.TryGetValue(VirtualKey, out var key)
                ? key
                : "0x" + VirtualKey.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));

            return string.Join('+', parts);
        }
    }

    /// <summary>Same as <see cref="Text"/>.</summary>
    public override string ToString() => Text;

    /// <summary>Whether the key is one this program knows how to name and to accept.</summary>
    public static bool IsSupportedKey(uint virtualKey) => NameByKey.ContainsKey(virtualKey);

    /// <summary>
    /// Whether the key is safe to take on its own. A letter or a digit is something a
    /// player types while chatting, so it must come with a modifier.
    /// </summary>
    public static bool MayStandAlone(uint virtualKey) => virtualKey is
        >= 0x70 and <= 0x87       // F1 - F24
        or 0x91                   // Scroll Lock
        or (>= 0x60 and <= 0x6F)  // numeric keypad
        or 0x13                   // Pause
        or (>= 0x21 and <= 0x24)  // Page Up, Page Down, End, Home
        or 0x2C or 0x2D;          // Print Screen, Insert

    /// <summary>Reads <c>Ctrl+Shift+M</c> or <c>F9</c>; <c>false</c> when it is not a gesture.</summary>
    public static bool TryParse(string text, out HotkeyGesture? gesture)
    {
        gesture = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        uint modifiers = 0;
        uint? key = null;

        // Modifiers may come in any order and repeat; since they are OR-ed together,
        // "Shift+Ctrl+M" and "Ctrl+Shift+M" give the same gesture.
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control":
                    modifiers |= Ctrl;
                    break;
                case "alt":
                    modifiers |= Alt;
                    break;
                case "shift":
                    modifiers |= Shift;
                    break;
                case "win" or "windows":
                    modifiers |= Win;
                    break;
                default:
                    // A second key name, or a name that is not in the table, rejects the whole
                    // text.
                    if (key is not null || !KeyByName.TryGetValue(part, out var name))
                    {
                        return false;
                    }

                    key = name;
                    break;
            }
        }

        if (key is null)
        {
            return false;
        }

        gesture = new HotkeyGesture(modifiers, key.Value);
        return true;
    }

    private static readonly Dictionary<uint, string> NameByKey = BuildNames();
    /// <summary>
    /// Built from NameByKey and case-insensitive, so every name Text writes parses back to the same
    /// key.
    /// </summary>
    private static readonly Dictionary<string, uint> KeyByName = NameByKey.ToDictionary(
        p => p.Value,
        p => p.Key,
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any key left out of this table fails IsSupportedKey, so Validate rejects it and TryParse
    /// cannot read it.
    /// </summary>
    private static Dictionary<uint, string> BuildNames()
    {
        var names = new Dictionary<uint, string>();

        for (var k = (uint)'A'; k <= 'Z'; k++)
        {
            names[k] = ((char)k).ToString();
        }

        for (uint d = 0; d <= 9; d++)
        {
            names[0x30 + d] = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The keypad digits take their own names so they stay apart from the top-row digits
            // 0x30-0x39.
            names[0x60 + d] = "Num" + d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        for (uint f = 1; f <= 24; f++)
        {
            // F1 is 0x70, so F24 lands on 0x87, the upper end of the range MayStandAlone allows.
            names[0x70 + f - 1] = "F" + f.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        names[0x6B] = "NumPlus";
        names[0x6D] = "NumMinus";
        names[0x6A] = "NumMultiply";
        names[0x6F] = "NumDivide";
        names[0x6E] = "NumDecimal";
        names[0x25] = "Left";
        names[0x26] = "Up";
        names[0x27] = "Right";
        names[0x28] = "Down";
        names[0x2D] = "Insert";
        names[0x2E] = "Delete";
        names[0x24] = "Home";
        names[0x23] = "End";
        names[0x21] = "PageUp";
        names[0x22] = "PageDown";
        names[0x20] = "Space";
        names[0x13] = "Pause";
        names[0x91] = "ScrollLock";
        names[0x2C] = "PrintScreen";
        names[0xBD] = "Minus";
        names[0xBB] = "Plus";
        names[0xBC] = "Comma";
        names[0xBE] = "Period";
        names[0xBF] = "Slash";
        names[0xBA] = "Semicolon";
        names[0xDE] = "Quote";
        names[0xDB] = "BracketLeft";
        names[0xDD] = "BracketRight";
        names[0xDC] = "Backslash";
        names[0xC0] = "Backtick";
        return names;
    }
}

/// <summary>
/// Which keyboard gesture runs each translation action. The defaults are
/// Ctrl+Shift plus a key.
/// </summary>
public sealed record TranslationHotkeys
{
    /// <summary>Every action, in the order the settings page lists it.</summary>
    public static IReadOnlyList<TranslationHotkeyAction> Actions { get; } =
        Enum.GetValues<TranslationHotkeyAction>();

    /// <summary>The gesture of each action; actions missing here run on their default.</summary>
    public IReadOnlyDictionary<TranslationHotkeyAction, HotkeyGesture> Bindings { get; init; } = DefaultMap;

    public static string Describe(TranslationHotkeyAction action) => action switch
    {
        TranslationHotkeyAction.Help => "نمایش یا پنهان‌کردن راهنمای کلیدها",
        TranslationHotkeyAction.Toggle => "فعال یا غیرفعال کردن ترجمه",
        TranslationHotkeyAction.WholeWindow => "ترجمه‌ی کل پنجره‌ی بازی",
        TranslationHotkeyAction.SavedAreas => "ترجمه‌ی ناحیه‌های انتخاب‌شده",
        TranslationHotkeyAction.NewArea => "انتخاب ناحیه‌ی جدید و ویرایش ناحیه‌ها",
        TranslationHotkeyAction.ClearAreas => "حذف همه‌ی ناحیه‌های انتخاب‌شده",
        TranslationHotkeyAction.CycleTranslator => "تغییر سرویس ترجمه",
        TranslationHotkeyAction.CycleOcr => "تغییر موتور خواندن متن (OCR)",
        TranslationHotkeyAction.CycleTextAlignment => "تغییر چیدمان متن (چپ‌چین، وسط‌چین، راست‌چین)",
        TranslationHotkeyAction.TextColorMode => "تغییر حالت رنگ متن (خودکار یا ثابت)",
        TranslationHotkeyAction.FontLarger => "بزرگ‌تر کردن فونت",
        TranslationHotkeyAction.FontSmaller => "کوچک‌تر کردن فونت",
        TranslationHotkeyAction.BackgroundMore => "پررنگ‌تر کردن پس‌زمینه",
        TranslationHotkeyAction.BackgroundLess => "کم‌رنگ‌تر کردن پس‌زمینه",
        TranslationHotkeyAction.NextAreaProfile => "رفتن به مجموعه‌ی ناحیه‌ی بعدی",
        TranslationHotkeyAction.SaveAppearance => "ذخیره‌ی فونت و پس‌زمینه‌ی فعلی در تنظیمات",
        _ => action.ToString(),
    };

    /// <summary>The gesture an action runs when it has not been changed.</summary>
    public static HotkeyGesture DefaultFor(TranslationHotkeyAction action) => DefaultMap[action];

    /// <summary>The gesture that runs <paramref name="action"/> with these bindings.</summary>
    public HotkeyGesture this[TranslationHotkeyAction action] =>
        Bindings.TryGetValue(action, out var gesture) ? gesture : DefaultMap[action];

    /// <summary>
    /// These bindings with one action given another gesture, for the settings page
    /// to assemble the whole picture before <see cref="Validate"/>.
    /// </summary>
    public TranslationHotkeys With(TranslationHotkeyAction action, HotkeyGesture gesture)
    {
        // Every action is written out explicitly, so an action that ran on its default keeps that
        // gesture rather than falling back later.
        var bindings = Actions.ToDictionary(a => a, a => this[a]);
        bindings[action] = gesture;
        return new TranslationHotkeys { Bindings = bindings };
    }

    /// <summary>
    /// Why each unusable binding cannot be taken: a key with no name, a letter or
    /// digit taken on its own, or a gesture already given to another action. Empty
    /// when the bindings will all register.
    /// </summary>
    public IReadOnlyDictionary<TranslationHotkeyAction, string> Validate()
    {
        var problems = new Dictionary<TranslationHotkeyAction, string>();
        // The first action to claim a gesture owns it; each later action with the same gesture is
        // flagged together with that first owner.
        var taken = new Dictionary<HotkeyGesture, TranslationHotkeyAction>();

        foreach (var action in Actions)
        {
            var gesture = this[action];
            if (!HotkeyGesture.IsSupportedKey(gesture.VirtualKey))
            {
                problems[action] = "این کلید پشتیبانی نمی‌شود.";
            }
            else if (gesture.Modifiers == 0 && !HotkeyGesture.MayStandAlone(gesture.VirtualKey))
            {
                problems[action] = "این کلید باید همراه Ctrl، Alt یا Shift باشد.";
            }
            else if (taken.TryGetValue(gesture, out var other))
            {
                problems[action] = "این ترکیب برای کار دیگری هم گذاشته شده است.";
                // TryAdd keeps the owner's first message when a third action repeats the same
                // gesture.
                problems.TryAdd(other, "این ترکیب برای کار دیگری هم گذاشته شده است.");
            }
            else
            {
                taken[gesture] = action;
            }
        }

        return problems;
    }

    /// <summary>
    /// What to store, <c>null</c> when every action runs on the gesture shipped with
    /// the program: <c>Toggle=Ctrl+Shift+D;FontSmaller=Ctrl+Shift+F9</c>.
    /// Gestures are stored by key name.
    /// </summary>
    public string? Serialize()
    {
        // Only bindings that differ from the defaults are stored, so a later change to a default
        // still reaches users who never changed that action.
        var changed = Actions
            .Where(a => !this[a].Equals(DefaultMap[a]))
            .Select(a => $"{a}={this[a].Text}")
            .ToList();

        return changed.Count == 0 ? null : string.Join(';', changed);
    }

    /// <summary>
    /// The stored bindings layered over the shipped ones; an action that names no key
    /// this program knows keeps its default.
    /// </summary>
    public static TranslationHotkeys Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Default;
        }

        // Starts from the defaults, so a malformed or unknown entry is skipped and its action
        // keeps the shipped gesture.
        var bindings = new Dictionary<TranslationHotkeyAction, HotkeyGesture>(DefaultMap);
        foreach (var entry in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var split = entry.IndexOf('=', StringComparison.Ordinal);
            // Enum.TryParse accepts numbers the enum does not define, so IsDefined drops them.
            if (split <= 0
                || !Enum.TryParse(entry[..split], true, out TranslationHotkeyAction action)
                || !Enum.IsDefined(action)
                || !HotkeyGesture.TryParse(entry[(split + 1)..], out var gesture))
            {
                continue;
            }

            bindings[action] = gesture!;
        }

        return new TranslationHotkeys { Bindings = bindings };
    }

    /// <summary>
    /// Must hold every action, because DefaultFor and the indexer read it without a fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<TranslationHotkeyAction, HotkeyGesture> DefaultMap =
        new Dictionary<TranslationHotkeyAction, HotkeyGesture>
        {
            [TranslationHotkeyAction.Help] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x48),                 // H
            [TranslationHotkeyAction.Toggle] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x54),               // T
            [TranslationHotkeyAction.WholeWindow] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x41),          // A
            [TranslationHotkeyAction.SavedAreas] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x42),           // B
            [TranslationHotkeyAction.NewArea] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x4E),              // N
            [TranslationHotkeyAction.ClearAreas] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x44),           // D
            [TranslationHotkeyAction.CycleTranslator] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x45),      // E
            [TranslationHotkeyAction.CycleOcr] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x4F),             // O
            [TranslationHotkeyAction.CycleTextAlignment] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x4C),   // L
            [TranslationHotkeyAction.TextColorMode] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x43),        // C
            [TranslationHotkeyAction.FontLarger] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x26),           // Up
            [TranslationHotkeyAction.FontSmaller] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x28),          // Down
            [TranslationHotkeyAction.BackgroundMore] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x27),       // Right
            [TranslationHotkeyAction.BackgroundLess] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x25),       // Left
            [TranslationHotkeyAction.NextAreaProfile] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x50),      // P
            [TranslationHotkeyAction.SaveAppearance] = new(HotkeyGesture.Ctrl | HotkeyGesture.Shift, 0x53),       // S
        };

    /// <summary>The bindings as shipped.</summary>
    public static TranslationHotkeys Default { get; } = new();
}
