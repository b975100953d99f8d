/*
 * Serves a named pipe on which a client sends text messages, each ending in a delimiter, and
 * replies are framed the same way. Initialize builds the first server stream and starts a
 * background loop. The loop waits for a client and reads until the client leaves or an error
 * occurs, then disposes that stream and creates a fresh one for the next client. Incoming bytes
 * are decoded as UTF-8, split at the delimiter and passed to the single subscribed handler.
 * Disconnect cancels the loop and tears down the stream under the same lock the loop uses, and
 * DisposeAsync goes through Disconnect.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;


public class NamedPipeTransport : IMessageTransport, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Reports false when no stream exists, as after Disconnect, so Publish and PublishAsync then
    /// return without writing.
    /// </summary>
    public bool IsConnected => pipeServer?.IsConnected ?? false;

    public bool IsInitialized => isInitialized;

    private readonly string pipeName;
    private NamedPipeServerStream? pipeServer;
    private readonly object serverLock = new object();
    private Action<string>? messageHandler;
    private CancellationTokenSource? cancellationSource;
    private readonly AquaLogger logger;
    /// <summary>
    /// Sizes the read buffer and the pipe's in and out buffers.
    /// </summary>
    private const int BUFFER_SIZE = 4096;
    private bool isInitialized = false;
    private bool _disposed;
    /// <summary>
    /// Ends every message written and is searched for on read, so a payload containing this text
    /// would arrive as two messages.
    /// </summary>
    private readonly string delimiter = "<||EOM||>";
    public NamedPipeTransport(
        string pipeName = "aqua-bridge-pipe"
    )
    {
        this.pipeName = pipeName;
        this.logger = AquaLogger.Shared;
    }

    /// <summary>
    /// Set up the pipe server and start listening for connections.
    /// </summary>
    public async Task Initialize()
    {
        ThrowIfDisposed();
        // A second call only logs and returns, leaving the running loop and stream as they are.
        if (isInitialized)
        {
            logger.Info("Pipe server already initialized");
            return;
        }


        try
        {
            cancellationSource = new CancellationTokenSource();

            logger.Info($"Creating Named Pipe Server with name: {pipeName}");

            // The stream must exist before the loop starts, because the loop's first step waits on
            // it. The loop's task is discarded rather than awaited, so Initialize returns at once
            // and the loop's errors are only logged.
            pipeServer = CreateNewPipeServer();

            // Start accepting connections in the background
            _ = HandleConnectionsAsync(cancellationSource.Token);

            isInitialized = true;
            logger.Info("Pipe server successfully initialized");
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to initialize pipe server: {ex}");
            throw;
        }
    }
    /// <summary>
    /// Serves one client at a time. After each client the finally block swaps in a new stream, and
    /// the loop ends only once the token is cancelled.
    /// </summary>
    private async Task HandleConnectionsAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                try
                {
                    logger.Info("Waiting for client connection...");
                    await pipeServer.WaitForConnectionAsync(token);
                    logger.Info($"Client connected!");

                    // Start reading messages for this client
                    await ReadMessagesAsync(token);
                }
                catch (Exception ex)
                {
                    logger.Error($"Connection error: {ex.Message}");
                }
            }
            finally
            {
                // Locked with Disconnect, which may run at the same moment when the client leaves
                // as the bridge shuts down; a server stream must not be disconnected twice at once.
                lock (serverLock)
                if (pipeServer != null)
                {
                    if (pipeServer.IsConnected)
                    {
                        pipeServer.Disconnect();
                    }
                    pipeServer.Dispose();

                    // Only recreate the server if we're not shutting down
                    if (!token.IsCancellationRequested)
                    {
                        // Skipping this after cancellation lets the while condition end the loop
                        // instead of waiting on a new stream.
                        pipeServer = CreateNewPipeServer();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each pass reads one unit and appends its text to what earlier passes left over. In message
    /// mode a unit is read until IsMessageComplete; in byte mode it is a single read of up to
    /// BUFFER_SIZE bytes. The method returns on a zero-byte read and breaks on any error, which
    /// hands control back to the connection loop's finally block.
    /// </summary>
    private async Task ReadMessagesAsync(CancellationToken token)
    {
        byte[] buffer = new byte[BUFFER_SIZE];
        StringBuilder messageBuilder = new StringBuilder();
        while (!token.IsCancellationRequested && pipeServer.IsConnected)
        {
            try
            {
                // Read until we get a complete message
                using var ms = new MemoryStream();
                do
                {
                    int bytesRead = await pipeServer.ReadAsync(buffer, 0, buffer.Length, token);
                    // A zero-byte read means the client left; IsConnected does not turn false
                    // by itself off Windows, so reading stops here.
                    if (bytesRead == 0) return; // Client disconnected
                    await ms.WriteAsync(buffer.AsMemory(0, bytesRead), token);
                } while (pipeServer.ReadMode == PipeTransmissionMode.Message && !pipeServer.IsMessageComplete);

                var chunk = Encoding.UTF8.GetString(ms.ToArray());
                messageBuilder.Append(chunk); // Accumulate in buffer

                // Process all complete messages in the buffer
                var data = messageBuilder.ToString();
                while (true)
                {
                    // For example, with buffered text "a<||EOM||>b<||EOM||>c" the handler receives
                    // "a" and then "b", and "c" is kept for the next read to complete.
                    int idx = data.IndexOf(delimiter);
                    if (idx == -1) break;
                    var singleMessage = data.Substring(0, idx); // Message without delimiter
                    // The handler runs synchronously on this loop, so a slow handler delays the
                    // next read. With no subscriber, complete messages are discarded.
                    messageHandler?.Invoke(singleMessage);
                    data = data.Substring(idx + delimiter.Length); // Remove processed message
                }
                // Save leftover buffer (may be incomplete message)
                messageBuilder.Clear();
                messageBuilder.Append(data);
            }
            catch (Exception ex)
            {
                logger.Error($"Error reading from pipe: {ex.Message}");
                break;
            }
        }
    }

    /// <summary>
    /// Only one handler is kept, and a later call replaces the earlier one.
    /// </summary>
    public void Subscribe(Action<string> handler)
    {
        messageHandler = handler;
    }

    /// <summary>
    /// With no client connected this returns quietly, so a message can be lost without an error.
    /// Write failures are logged and rethrown.
    /// </summary>
    public async Task PublishAsync(string message)
    {
        ThrowIfDisposed();

        if (!IsConnected)
            return;

        try
        {
            var messageBytes = Encoding.UTF8.GetBytes(message + delimiter);
            await pipeServer!.WriteAsync(messageBytes);
            await pipeServer.FlushAsync();
        }
        catch (Exception ex)
        {
            logger.Error($"Error publishing message: {ex.Message}");
            throw;
        }
    }
    /// <summary>
    /// Uses the same framing as PublishAsync but blocks the caller until the write and flush
    /// finish.
    /// </summary>
    public void Publish(string message)
    {
        ThrowIfDisposed();

        if (!IsConnected)
            return;

        try
        {
            var messageBytes = Encoding.UTF8.GetBytes(message + delimiter);
            pipeServer.Write(messageBytes, 0, messageBytes.Length);
            pipeServer.Flush();
        }
        catch (Exception ex)
        {
            logger.Error($"Error publishing message: {ex.Message}");
            throw;
        }
    }
    /// <summary>
    /// Cancelling first stops the connection loop from creating a new stream in its finally block.
    /// Setting the field to null afterwards makes IsConnected false.
    /// </summary>
    public async Task Disconnect()
    {
        cancellationSource?.Cancel();

        lock (serverLock)
        if (pipeServer != null)
        {
            if (pipeServer.IsConnected)
            {
                pipeServer.Disconnect();
            }
            pipeServer.Dispose();
            pipeServer = null;
        }
    }


    /// <summary>
    /// On Windows the stream uses message mode and a rule granting the current user's SID the
    /// listed rights. If that SID cannot be read, creation throws, and Initialize logs and rethrows
    /// the error.
    /// </summary>
    private NamedPipeServerStream CreateNewPipeServer()
    {
        // Off Windows (Mono) a pipe is a Unix socket: it has neither message mode nor ACLs, and the
        // delimiter framing carries the message boundaries.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, BUFFER_SIZE, BUFFER_SIZE);

        // Create security descriptor that allows the current user to access the pipe
        var pipeSecurity = new PipeSecurity();

        // Grant read/write access to the current user
        using var identity = WindowsIdentity.GetCurrent();
        var currentUser = identity.User
                          ?? throw new InvalidOperationException("Unable to determine current user SID");
        var rule = new PipeAccessRule(
            currentUser,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData |
            PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes |
            PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
            PipeAccessRights.ReadPermissions,
            AccessControlType.Allow
        );

        pipeSecurity.AddAccessRule(rule);

        return new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Message,
            PipeOptions.Asynchronous,
            BUFFER_SIZE,
            BUFFER_SIZE,
            pipeSecurity,
            HandleInheritability.None
        );
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            isInitialized = false;

            await Disconnect();
            cancellationSource?.Dispose();
            _disposed = true;
        }
    }

    /// <summary>
    /// Guards Initialize, Publish and PublishAsync; Subscribe and Disconnect carry no such check.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(NamedPipeTransport));
    }
}
