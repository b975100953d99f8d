using System;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Wire names of the messages exchanged with the main app.
/// </summary>
[JsonConverter(typeof(JsonPropertyNameEnumConverter<MessageType>))]
public enum MessageType
{
    [JsonPropertyName("paste")] Paste,
    [JsonPropertyName("copy")] Copy,
    [JsonPropertyName("bootstrap")] Bootstrap,
    [JsonPropertyName("bootstrapAck")] BootstrapAck,
    [JsonPropertyName("heartbeat")] Heartbeat,
    [JsonPropertyName("heartbeatAck")] HeartbeatAck,
    [JsonPropertyName("pttStartRequest")] PttStartRequest,
    [JsonPropertyName("pttStopRequest")] PttStopRequest,
    [JsonPropertyName("pttCancelRequest")] PttCancelRequest,
    [JsonPropertyName("pttLockRequest")] PttLockRequest,
    [JsonPropertyName("stateSync")] StateSync,
    [JsonPropertyName("configurationChange")] ConfigurationChange,
    [JsonPropertyName("isRecordingShortcut")] IsRecordingShortcut,
    [JsonPropertyName("muteBackgroundAudio")] MuteBackgroundAudio,
    [JsonPropertyName("unmuteBackgroundAudio")] UnmuteBackgroundAudio,
    [JsonPropertyName("pasteAck")] PasteAck,
    [JsonPropertyName("error")] Error,
    [JsonPropertyName("pttStart")] PttStart,
    [JsonPropertyName("pttStop")] PttStop,
    [JsonPropertyName("pttCancel")] PttCancel,
    [JsonPropertyName("pttLock")] PttLock,
    [JsonPropertyName("contextUpdate")] ContextUpdate,
    [JsonPropertyName("pasteLastTranscript")] PasteLastTranscript,
    [JsonPropertyName("keyDown")] KeyDown,
}

/// <summary>
/// One message on the pipe: {"type": ..., "payload": ...}. The payload stays raw JSON until the
/// handler asks for it as the type that the message type implies.
/// </summary>
public class Message
{
    [JsonPropertyName("type")] public MessageType Type { get; set; }

    [JsonPropertyName("payload")] public JsonElement? Payload { get; set; }

    public static Message Create(MessageType type, object? payload = null)
    {
        return new Message
        {
            Type = type,
            Payload = payload == null ? null : JsonSerializer.SerializeToElement(payload, payload.GetType())
        };
    }

    /// <summary>
    /// Returns default when the payload is absent, null, or does not deserialize as T.
    /// </summary>
    public T? GetPayload<T>()
    {
        if (Payload is not JsonElement payload || payload.ValueKind == JsonValueKind.Null)
            return default;
        try
        {
            return payload.Deserialize<T>();
        }
        catch (JsonException)
        {
            return default;
        }
    }
}

public class BrokerException : Exception
{
    public BrokerException(string message) : base(message) { }
}

public interface IMessageTransport : IAsyncDisposable
{
    Task Initialize();
    void Subscribe(Action<string> handler);
    void Publish(string message);
    Task Disconnect();
}
