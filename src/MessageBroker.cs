/*
 * Turns raw strings from an IMessageTransport into Message objects and back with System.Text.Json.
 * Initialize must run before messages can arrive. Messages that arrive before SetMessageHandler is
 * called are decoded and then dropped.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Message broker for handling bidirectional communication over a message transport
/// </summary>
public class MessageBroker : IAsyncDisposable, IDisposable
{
    private readonly IMessageTransport transport;
    private Func<Message, Task> messageHandler;
    private readonly AquaLogger logger;

    private bool _disposed;

    public MessageBroker(IMessageTransport transport)
    {
        this.transport = transport;
        this.logger = AquaLogger.Shared;
    }

    public async Task Initialize()
    {
        await transport.Initialize();

        // Subscribing only after the awaited setup means a failing transport Initialize leaves the
        // broker with no subscription.
        transport.Subscribe(HandleMessage);
    }

    /// <summary>
    /// This runs as async void, so every failure has to be caught here. A JSON null payload raises
    /// BrokerException, which falls to the general catch and is logged with the raw string.
    /// </summary>
    private async void HandleMessage(string messageString)
    {
        try
        {
            var message = JsonSerializer.Deserialize<Message>(messageString);
            if (message == null)
            {
                throw new BrokerException("Failed to deserialize message");
            }

            if (messageHandler != null)
                await messageHandler(message);
        }
        catch (JsonException)
        {
            logger.Error($"Unable to decode message: {messageString}");
        }
        catch (Exception ex)
        {
            logger.Error($"Error processing message: {ex.Message}, Message: {messageString}");
        }
    }

    public void SendMessage(Message message)
    {
        try
        {
            var messageString = JsonSerializer.Serialize(message);
            transport.Publish(messageString);
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown by transport.Publish, is rethrown as
            // BrokerException carrying only the inner message.
            throw new BrokerException($"Failed to encode message: {ex.Message}");
        }
    }

    public void SetMessageHandler(Func<Message, Task> handler)
    {
        messageHandler = handler;
    }

    public async Task Disconnect()
    {
        await transport.Disconnect();
    }
    public void Dispose()
    {
        // Most simple sync way to dispose, no need to refactor entire app to async
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            await Disconnect();
            await transport.DisposeAsync();
            // The flag is set only after both awaits finish, so a throw in either one leaves the
            // broker undisposed and a later call tries again.
            _disposed = true;
        }
    }
}
