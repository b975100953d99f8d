/*
 * Drives key presses on the X display with xdotool and checks which messages the bridge sends for
 * the default shortcuts. These are ControlRight held or double pressed, ControlRight with Space to
 * lock, Escape to cancel, and Control+Shift+ArrowRight to paste the last transcript. Several tests
 * wait for the Coordinator's PTTState before the next press, so that press is taken against a
 * known state. HotkeyRules sets KeyboardManager's private fields by reflection to test matching
 * without key events.
 */
using System.Reflection;
using System.Text.Json.Nodes;

/// <summary>Shortcuts pressed on the X display, through the real hook and the user32 stand-in.</summary>
public class KeyboardTests
{
    [Fact]
    public async Task HoldingTheHoldShortcutStartsAndReleasingStops()
    {
        await using var bridge = await Bridge.Start();
        Bridge.Keys("keydown Control_R");
        bridge.Next("pttStart");
        // The key is held for 600 ms before release, and the stop that follows reports hardStop
        // false.
        Thread.Sleep(600);
        Bridge.Keys("keyup Control_R");
        Assert.False((bool)bridge.Next("pttStop")["payload"]!["hardStop"]!);
    }

    [Fact]
    public async Task DoublePressLocksAndAThirdPressStops()
    {
        await using var bridge = await Bridge.Start();
        Bridge.Keys("key Control_R");
        bridge.Next("pttStart");
        // Waits for Active before the second press so that this press is taken against a running
        // recording.
        Bridge.Eventually(() => bridge.Coordinator!.PTTState == PTTState.Active);
        Bridge.Keys("key Control_R");
        bridge.Next("pttLock");
        // Once locked, the recording has no stop until the third press.
        bridge.None("pttStop");
        Bridge.Keys("key Control_R");
        bridge.Next("pttStop");
    }

    [Fact]
    public async Task APressAfterTheDoublePressTimeDropsTheStopLeftByAQuickTap()
    {
        await using var bridge = await Bridge.Start();
        bridge.Send("pttStartRequest");
        bridge.Next("pttStart");
        Bridge.Eventually(() => bridge.Coordinator!.PTTState == PTTState.Active);
        // The stop that a quick tap schedules, 1.5 s away so that the press comes before it.
        typeof(KeyboardManager).GetMethod("ScheduleStop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(bridge.Keyboard, new object[] { 1.5 });
        Bridge.Keys("keydown Control_R");
        // No stop arrives within 2.5 s, past the stop scheduled at 1.5 s, which shows that the key
        // down dropped it.
        bridge.None("pttStop", 2500);
        Bridge.Keys("keyup Control_R");
        bridge.Next("pttStop");
    }

    [Fact]
    public async Task LockShortcutLocksFromInactiveAndStopsWhenLocked()
    {
        await using var bridge = await Bridge.Start();
        // Space held around the ControlRight tap forms the ControlRight+Space lock shortcut, which
        // locks straight from inactive.
        Bridge.Keys("keydown space keydown Control_R keyup Control_R keyup space");
        bridge.Next("pttLock");
        Bridge.Eventually(() => bridge.Coordinator!.PTTState == PTTState.Locked);
        Bridge.Keys("keydown space keydown Control_R keyup Control_R keyup space");
        bridge.Next("pttStop");
        // Pressed while locked, the lock shortcut stops without starting a new recording.
        bridge.None("pttStart");
    }

    [Fact]
    public async Task EscapeCancelsOnlyARecordingAndIsAlwaysReported()
    {
        await using var bridge = await Bridge.Start();
        Bridge.Keys("key Escape");
        Assert.Equal("Escape", (string?)bridge.Next("keyDown")["payload"]!["key"]);
        // With nothing recording, Escape is reported as a key down but cancels nothing.
        bridge.None("pttCancel");
        bridge.Send("pttStartRequest");
        bridge.Next("pttStart");
        Bridge.Eventually(() => bridge.Coordinator!.PTTState == PTTState.Active);
        Bridge.Keys("key Escape");
        bridge.Next("pttCancel");
        bridge.Next("keyDown");
    }

    [Fact]
    public async Task PasteLastShortcutAsksForTheLastTranscript()
    {
        await using var bridge = await Bridge.Start();
        Bridge.Keys("key ctrl+shift+Right");
        bridge.Next("pasteLastTranscript");
    }

    [Fact]
    public async Task WhileRecordingAShortcutKeysOnlyPassThrough()
    {
        await using var bridge = await Bridge.Start();
        bridge.Send("isRecordingShortcut", new JsonObject { ["isRecording"] = true });
        Bridge.Eventually(() => bridge.Printed.Contains("Is recording shortcut: True"));
        // Shortcut recording turns these presses into logged key codes; the 163 awaited next is
        // 0xA3, the right Control code also used in HotkeyRules.
        Bridge.Keys("keydown Control_R keyup Control_R");
        // The bridge shows each key that it lets through while recording.
        Bridge.Eventually(() => bridge.Printed.Contains("Recording shortcut: 163"));
        bridge.None("pttStart");
        bridge.Send("isRecordingShortcut", new JsonObject { ["isRecording"] = false });
        Bridge.Eventually(() => bridge.Printed.Contains("Is recording shortcut: False"));
        Bridge.Keys("keydown Control_R");
        bridge.Next("pttStart");
        Bridge.Keys("keyup Control_R");
    }

    [Fact]
    public async Task AnUnknownKeyNameDropsOnlyThatShortcut()
    {
        // The unparsable shortcut is logged and dropped, and ControlRight from the same list still
        // works.
        await using var bridge = await Bridge.Start(Bridge.Config(config => config["shortcuts"] = new JsonArray("Ctrl+Nope", "ControlRight")));
        Assert.Contains("Unable to parse shortcut: Ctrl+Nope", bridge.Printed);
        // Holding left Shift as well still starts the recording.
        Bridge.Keys("keydown Shift_L keydown Control_R");
        bridge.Next("pttStart");
        Bridge.Keys("keyup Control_R keyup Shift_L");
    }

    /// <summary>
    /// Puts the given hotkeys, in priority order, and the pressed key codes into the manager's
    /// private fields, then runs its private matcher.
    /// </summary>
    static Hotkey? FindMatchingHotkey(KeyboardManager manager, List<Hotkey> hotkeys, params uint[] pressed)
    {
        typeof(KeyboardManager).GetField("hotkeys", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(manager, hotkeys);
        typeof(KeyboardManager).GetField("currentlyPressedKeys", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(manager, new HashSet<uint>(pressed));
        return (Hotkey?)typeof(KeyboardManager).GetMethod("FindMatchingHotkey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(manager, null);
    }

    [Fact]
    public void HotkeyRules()
    {
        var manager = new KeyboardManager();
        var exact = new Hotkey("Control+Space", HotkeyAction.Lock, HotkeyMatchType.Exact, 1);
        var subset = new Hotkey("ControlRight", HotkeyAction.ActivateWhileHeld, HotkeyMatchType.Subset);
        var byPriority = new List<Hotkey> { exact, subset };
        // Right Control 0xA3 and Space 0x20 match the exact Control+Space first. Adding left Shift
        // 0xA0 breaks the exact match, so it falls back to the subset ControlRight.
        Assert.Same(exact, FindMatchingHotkey(manager, byPriority, 0xA3, 0x20));
        Assert.Same(subset, FindMatchingHotkey(manager, byPriority, 0xA3, 0x20, 0xA0));
        // Left Control 0xA2 with Space matches Control+Space exactly, so an unsided Control covers
        // both sides. With Shift added, nothing matches.
        Assert.Null(FindMatchingHotkey(manager, [exact], 0xA2, 0x20, 0xA0));
        Assert.Same(exact, FindMatchingHotkey(manager, [exact], 0xA2, 0x20));

        // A trailing + and a lowercase key name both throw.
        Assert.Throws<ArgumentException>(() => new Hotkey("Control+", HotkeyAction.Lock, HotkeyMatchType.Subset));
        Assert.Throws<ArgumentException>(() => new Hotkey("control", HotkeyAction.Lock, HotkeyMatchType.Subset));
        // Key codes map to web key names, with the sided 0xA3 giving plain Control; 0x07 has no
        // name.
        Assert.Equal("NumpadEnter", Hotkey.WebKeyName(0x0D));
        Assert.Equal("Backslash", Hotkey.WebKeyName(0xDC));
        Assert.Equal("Control", Hotkey.WebKeyName(0xA3));
        Assert.Null(Hotkey.WebKeyName(0x07));
    }
}
