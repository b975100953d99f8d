/*
 * Enumerations for push-to-talk state, hotkey modifiers, hotkey actions and match kinds; the first
 * two go to and from JSON as the lowercase names in their attributes through
 * JsonPropertyNameEnumConverter.
 */
using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonPropertyNameEnumConverter<PTTState>))]
public enum PTTState
{
    [JsonPropertyName("inactive")] Inactive,
    [JsonPropertyName("active")] Active,
    [JsonPropertyName("locked")] Locked,
    [JsonPropertyName("released")] Released,
    [JsonPropertyName("finalizing")] Finalizing,
}

[JsonConverter(typeof(JsonPropertyNameEnumConverter<Modifier>))]
public enum Modifier
{
    [JsonPropertyName("cmd")] Cmd,
    [JsonPropertyName("ctrl")] Ctrl,
    [JsonPropertyName("alt")] Alt,
    [JsonPropertyName("shift")] Shift,
}

public enum HotkeyAction
{
    ActivateWhileHeld,
    Lock,
    Cancel,
    PasteLastTranscript,
}

public enum HotkeyMatchType
{
    Exact,
    Subset,
}
