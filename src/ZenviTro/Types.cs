/*
 * Immutable records that carry the payloads of an IPC protocol. Each positional property has a
 * JsonPropertyName attribute, so System.Text.Json reads and writes camelCase keys such as hardStop
 * or sessionId rather than the C# property names.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviTro;

// ============================================================================
// IPC Protocol Types
// ============================================================================

public record PttStopPayload(
    [property: JsonPropertyName("hardStop")] bool HardStop
);

public record PttStartPayload(
    [property: JsonPropertyName("timestamp")] double Timestamp
);

/// <summary>
/// Timestamp is a string here, while the ack records use a double, so the two kinds of message need
/// separate handling. Config nests a BridgeConfig object under the config key.
/// </summary>
public record BootstrapPayload(
    [property: JsonPropertyName("timestamp")] string Timestamp,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("config")] BridgeConfig Config
);

public record BootstrapAckPayload(
    [property: JsonPropertyName("timestamp")] double Timestamp,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("version")] string Version
);

/// <summary>
/// This record has the same string-versus-double timestamp split as the bootstrap pair; the ack
/// also carries sessionId.
/// </summary>
public record HeartbeatPayload(
    [property: JsonPropertyName("timestamp")] string Timestamp,
    [property: JsonPropertyName("sessionId")] string SessionId
);

public record HeartbeatAckPayload(
    [property: JsonPropertyName("timestamp")] double Timestamp,
    [property: JsonPropertyName("sessionId")] string SessionId
);

public record PasteAckPayload(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("timestamp")] double Timestamp
);

public record StateSyncPayload(
    [property: JsonPropertyName("pttState")] PTTState PttState
);

public record IsRecordingShortcutPayload(
    [property: JsonPropertyName("isRecording")] bool IsRecording
);

/// <summary>
/// By default System.Text.Json does not read a number from a JSON string, so timestamp must arrive
/// as a JSON number for this payload to deserialize.
/// </summary>
public record KeyDownPayload(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("timestamp")] double Timestamp
);
