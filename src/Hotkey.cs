/*
 * Parses shortcut strings written with web-style key names, such as ControlRight+Space, into
 * groups of Windows virtual-key codes, and maps a virtual-key code back to a name. Each
 * plus-separated component becomes one group, and a group holds every code that satisfies that
 * component: Control accepts either side's Control key, while ControlRight accepts only the right
 * one. The action, match type and priority are stored as given for the code that matches key
 * presses against the groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class Hotkey
{
    /// <summary>
    /// Keyed by web-style key names, plus the generic modifiers Meta, Shift, Control and Alt, which
    /// stand for both sides. Lookups are case-sensitive, and a code may appear under more than one
    /// name.
    /// </summary>
    private static readonly Dictionary<string, uint[]> WebToWindowsKeys = new Dictionary<string, uint[]>
    {
        ["Meta"] = new uint[] { 0x5B, 0x5C },    // VK_LWIN, VK_RWIN
        ["Shift"] = new uint[] { 0xA0, 0xA1 },   // VK_LSHIFT, VK_RSHIFT
        ["Control"] = new uint[] { 0xA2, 0xA3 }, // VK_LCONTROL, VK_RCONTROL
        ["Alt"] = new uint[] { 0xA4, 0xA5 },    // VK_LMENU, VK_RMENU
        
        ["ShiftRight"] = new uint[] { 0xA1 },  // VK_RSHIFT
        ["ShiftLeft"] = new uint[] { 0xA0 }, // VK_LSHIFT
        ["ControlLeft"] = new uint[] { 0xA2 }, // VK_LCONTROL
        ["ControlRight"] = new uint[] { 0xA3 }, // VK_RCONTROL
        ["AltLeft"] = new uint[] { 0xA4 }, // VK_LMENU
        ["AltRight"] = new uint[] { 0xA5 }, // VK_RMENU
        ["MetaLeft"] = new uint[] { 0x5B }, // VK_LWIN
        ["MetaRight"] = new uint[] { 0x5C }, // VK_RWIN

        ["KeyA"] = new uint[] { 0x41 },     // VK_A
        ["KeyB"] = new uint[] { 0x42 },     // VK_B
        ["KeyC"] = new uint[] { 0x43 },     // VK_C
        ["KeyD"] = new uint[] { 0x44 },     // VK_D
        ["KeyE"] = new uint[] { 0x45 },     // VK_E
        ["KeyF"] = new uint[] { 0x46 },     // VK_F
        ["KeyG"] = new uint[] { 0x47 },     // VK_G
        ["KeyH"] = new uint[] { 0x48 },     // VK_H
        ["KeyI"] = new uint[] { 0x49 },     // VK_I
        ["KeyJ"] = new uint[] { 0x4A },     // VK_J
        ["KeyK"] = new uint[] { 0x4B },     // VK_K
        ["KeyL"] = new uint[] { 0x4C },     // VK_L
        ["KeyM"] = new uint[] { 0x4D },     // VK_M
        ["KeyN"] = new uint[] { 0x4E },     // VK_N
        ["KeyO"] = new uint[] { 0x4F },     // VK_O
        ["KeyP"] = new uint[] { 0x50 },     // VK_P
        ["KeyQ"] = new uint[] { 0x51 },     // VK_Q
        ["KeyR"] = new uint[] { 0x52 },     // VK_R
        ["KeyS"] = new uint[] { 0x53 },     // VK_S
        ["KeyT"] = new uint[] { 0x54 },     // VK_T
        ["KeyU"] = new uint[] { 0x55 },     // VK_U
        ["KeyV"] = new uint[] { 0x56 },     // VK_V
        ["KeyW"] = new uint[] { 0x57 },     // VK_W
        ["KeyX"] = new uint[] { 0x58 },     // VK_X
        ["KeyY"] = new uint[] { 0x59 },     // VK_Y
        ["KeyZ"] = new uint[] { 0x5A },     // VK_Z

        ["Digit0"] = new uint[] { 0x30 },   // VK_0
        ["Digit1"] = new uint[] { 0x31 },   // VK_1
        ["Digit2"] = new uint[] { 0x32 },   // VK_2
        ["Digit3"] = new uint[] { 0x33 },   // VK_3
        ["Digit4"] = new uint[] { 0x34 },   // VK_4
        ["Digit5"] = new uint[] { 0x35 },   // VK_5
        ["Digit6"] = new uint[] { 0x36 },   // VK_6
        ["Digit7"] = new uint[] { 0x37 },   // VK_7
        ["Digit8"] = new uint[] { 0x38 },   // VK_8
        ["Digit9"] = new uint[] { 0x39 },   // VK_9

        ["Numpad0"] = new uint[] { 0x60 },  // VK_NUMPAD0
        ["Numpad1"] = new uint[] { 0x61 },  // VK_NUMPAD1
        ["Numpad2"] = new uint[] { 0x62 },  // VK_NUMPAD2
        ["Numpad3"] = new uint[] { 0x63 },  // VK_NUMPAD3
        ["Numpad4"] = new uint[] { 0x64 },  // VK_NUMPAD4
        ["Numpad5"] = new uint[] { 0x65 },  // VK_NUMPAD5
        ["Numpad6"] = new uint[] { 0x66 },  // VK_NUMPAD6
        ["Numpad7"] = new uint[] { 0x67 },  // VK_NUMPAD7
        ["Numpad8"] = new uint[] { 0x68 },  // VK_NUMPAD8
        ["Numpad9"] = new uint[] { 0x69 },  // VK_NUMPAD9
        ["NumpadDecimal"] = new uint[] { 0x6E },     // VK_DECIMAL
        ["NumpadAdd"] = new uint[] { 0x6B },         // VK_ADD
        ["NumpadSubtract"] = new uint[] { 0x6D },    // VK_SUBTRACT
        ["NumpadMultiply"] = new uint[] { 0x6A },    // VK_MULTIPLY
        ["NumpadDivide"] = new uint[] { 0x6F },      // VK_DIVIDE
        ["NumpadEnter"] = new uint[] { 0x0D },       // VK_RETURN (extended)
        ["NumLock"] = new uint[] { 0x90 },  // VK_NUMLOCK

        ["Semicolon"] = new uint[] { 0xBA },    // VK_OEM_1
        ["Equal"] = new uint[] { 0xBB },        // VK_OEM_PLUS
        ["Comma"] = new uint[] { 0xBC },        // VK_OEM_COMMA
        ["Minus"] = new uint[] { 0xBD },        // VK_OEM_MINUS
        ["Period"] = new uint[] { 0xBE },       // VK_OEM_PERIOD
        ["Slash"] = new uint[] { 0xBF },        // VK_OEM_2
        ["BracketLeft"] = new uint[] { 0xDB },  // VK_OEM_4
        ["Backslash"] = new uint[] { 0xDC },    // VK_OEM_5
        ["BracketRight"] = new uint[] { 0xDD }, // VK_OEM_6
        ["Quote"] = new uint[] { 0xDE },       // VK_OEM_7
        ["Backquote"] = new uint[] { 0xC0 },   // VK_OEM_3


        ["Space"] = new uint[] { 0x20 },       // VK_SPACE
        ["Tab"] = new uint[] { 0x09 },         // VK_TAB

        ["F1"] = new uint[] { 0x70 },          // VK_F1
        ["F2"] = new uint[] { 0x71 },          // VK_F2
        ["F3"] = new uint[] { 0x72 },          // VK_F3
        ["F4"] = new uint[] { 0x73 },          // VK_F4
        ["F5"] = new uint[] { 0x74 },          // VK_F5
        ["F6"] = new uint[] { 0x75 },          // VK_F6
        ["F7"] = new uint[] { 0x76 },          // VK_F7
        ["F8"] = new uint[] { 0x77 },          // VK_F8
        ["F9"] = new uint[] { 0x78 },          // VK_F9
        ["F10"] = new uint[] { 0x79 },         // VK_F10
        ["F11"] = new uint[] { 0x7A },         // VK_F11
        ["F12"] = new uint[] { 0x7B },         // VK_F12
        ["F13"] = new uint[] { 0x7C },         // VK_F13
        ["F14"] = new uint[] { 0x7D },         // VK_F14
        ["F15"] = new uint[] { 0x7E },         // VK_F15
        ["F16"] = new uint[] { 0x7F },         // VK_F16
        ["F17"] = new uint[] { 0x80 },         // VK_F17
        ["F18"] = new uint[] { 0x81 },         // VK_F18
        ["F19"] = new uint[] { 0x82 },         // VK_F19

        ["ArrowUp"] = new uint[] { 0x26 },     // VK_UP
        ["ArrowDown"] = new uint[] { 0x28 },   // VK_DOWN
        ["ArrowLeft"] = new uint[] { 0x25 },   // VK_LEFT
        ["ArrowRight"] = new uint[] { 0x27 },  // VK_RIGHT

        ["PageUp"] = new uint[] { 0x21 },      // VK_PRIOR
        ["PageDown"] = new uint[] { 0x22 },    // VK_NEXT
        ["Home"] = new uint[] { 0x24 },        // VK_HOME
        ["End"] = new uint[] { 0x23 },         // VK_END
        ["Escape"] = new uint[] { 0x1B },      // VK_ESCAPE
    };
    /// <summary>
    /// One set per component, in the order written; for example, Control+Shift+ArrowRight gives
    /// [{VK_LCONTROL, VK_RCONTROL}, {VK_LSHIFT, VK_RSHIFT}, {VK_RIGHT}].
    /// </summary>
    public readonly List<HashSet<uint>> KeyCodeGroups;
    public readonly HotkeyAction Action;
    public readonly HotkeyMatchType MatchType;
    /// <summary>
    /// Defaults to 0 and is stored unchanged; this class applies no ordering by it.
    /// </summary>
    public readonly int Priority;

    /// <summary>
    /// Splits on + and trims each part, so Control + Space parses like Control+Space. Any unknown
    /// or empty part throws ArgumentException, so an empty string, a trailing plus or a lower-case
    /// control all fail. A repeated part such as Control+Control yields two identical groups.
    /// </summary>
    public Hotkey(string keyComboString, HotkeyAction action, HotkeyMatchType matchType, int priority = 0)
    {
        KeyCodeGroups = new List<HashSet<uint>>();
        string[] components = keyComboString.Split('+');
        foreach (var comp in components)
        {
            if (WebToWindowsKeys.TryGetValue(comp.Trim(), out uint[] windowsKeys))
            {
                KeyCodeGroups.Add(new HashSet<uint>(windowsKeys));
            }
            else
            {
                throw new ArgumentException("Invalid key code: " + comp);
            }
        }
        Action = action;
        MatchType = matchType;
        Priority = priority;
    }

    // For checking if any keys from this hotkey are pressed
    public HashSet<uint> AllKeyCodes
    {
        // Builds a new set on every read by unioning all groups, which loses which component each
        // code came from. For example, ControlRight+Space gives {VK_RCONTROL, VK_SPACE}, and
        // Control+KeyA gives three codes.
        get
        {
            var allCodes = new HashSet<uint>();
            foreach (var codeSet in KeyCodeGroups)
            {
                allCodes.UnionWith(codeSet);
            }
            return allCodes;
        }
    }

    /// <summary>
    /// Linear reverse search that returns the first name whose codes contain the value, or null.
    /// For a code listed under several names, such as VK_RCONTROL under both Control and
    /// ControlRight, the result is whichever entry enumeration reaches first, and Dictionary does
    /// not promise insertion order.
    /// </summary>
    public static string? WebKeyName(uint windowsKeyCode)
    {
        foreach (var kvp in WebToWindowsKeys)
        {
            if (Array.Exists(kvp.Value, element => element == windowsKeyCode))
            {
                return kvp.Key;
            }
        }
        return null;
    }
}
