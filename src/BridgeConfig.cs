/*
 * Defines the JSON shapes for bridge settings: BridgeConfig holds shortcut strings and feature
 * switches, and KeybindingDTO pairs a key with its modifiers.
 */
using System;
using System.Text.Json.Serialization;

public class KeybindingDTO
{
    [JsonPropertyName("key")] public string Key { get; set; }

    [JsonPropertyName("modifiers")]
    public Modifier[] Modifiers { get; set; } = Array.Empty<Modifier>();
}

public class BridgeConfig
{
    /// <summary>
    /// The four shortcut properties are C# required members, so System.Text.Json throws when the
    /// JSON lacks any of them.
    /// </summary>
    [JsonPropertyName("shortcuts")]
    public required string[] Shortcuts { get; set; }

    [JsonPropertyName("lockShortcuts")]
    public required string[] LockShortcuts { get; set; }

    [JsonPropertyName("cancelShortcut")]
    public required string CancelShortcut { get; set; }

    [JsonPropertyName("pasteLastShortcut")]
    public required string PasteLastShortcut { get; set; }

    [JsonPropertyName("deepContext")] public bool DeepContext { get; set; }

    [JsonPropertyName("correctionsEnabled")]
    public bool CorrectionsEnabled { get; set; }

    [JsonPropertyName("avoidClipboardHistory")]
    public bool AvoidClipboardHistory { get; set; }

    [JsonPropertyName("muteBackgroundAudio")]
    public bool MuteBackgroundAudio { get; set; }

    [JsonPropertyName("fileTaggingEnabled")]
    public bool FileTaggingEnabled { get; set; }
}
