/*
 * Bridges a named-pipe message channel and a global keyboard hook to drive a push-to-talk session.
 * Pipe messages and KeyboardManager callbacks both lead into the same StartPTT, StopPTT, CancelPTT
 * and LockPTT methods, which send a message over the broker and then update the shared PTTState.
 * Other incoming messages insert or copy text, apply configuration, acknowledge bootstrap and
 * heartbeat, or mute and unmute background audio. Construct the object, then await Initialize so
 * the handler is registered. PTT can start only after a successful Initialize and either a
 * bootstrap message or SetupDev.
 */
using System;
using System.Threading.Tasks;

public class Coordinator : IKeyboardEventDelegate, IAsyncDisposable
{
    /// <summary>
    /// Preset applied only by SetupDev, which also marks the bridge bootstrapped without any
    /// bootstrap message arriving.
    /// </summary>
    static BridgeConfig devConfig = new BridgeConfig
    {
        Shortcuts = new[] { "ControlRight" },
        LockShortcuts = new[] { "ControlRight+Space" },
        CancelShortcut = "Escape",
        PasteLastShortcut = "Control+Shift+ArrowRight",
        DeepContext = true,
        CorrectionsEnabled = false,
        AvoidClipboardHistory = false,
        MuteBackgroundAudio = true,
        FileTaggingEnabled = true,
    };
    /// <summary>
    /// Last configuration applied by HandleConfigurationChange, replaced wholesale on each change.
    /// </summary>
    private BridgeConfig config;
    private readonly KeyboardManager keyboardManager;
    private readonly MessageBroker messageBroker;
    private readonly ContextGatherer contextGatherer;
    private readonly IChangeApplier changeApplier;
    private readonly AquaLogger logger;
    private readonly WindowsAudioManager audioManager;
    
    /// <summary>
    /// StartPTT needs both flags to be true. isBootstrapped is set by SetupDev or when the
    /// bootstrap ack send does not throw. isBrokerInitialized is set only when broker
    /// initialization did not throw.
    /// </summary>
    private bool isBootstrapped = false;
    private bool isBrokerInitialized = false;
    /// <summary>
    /// Context from the latest insert or PTT start; StopPTT and CancelPTT reset it to null.
    /// </summary>
    private Context? currentContext = null;
    private PTTState _pttState = PTTState.Inactive;
    /// <summary>
    /// Guards _pttState, which is read from the background task in SendContext and written from
    /// message handling and from thread-pool delegate callbacks.
    /// </summary>
    private readonly object _pttLock = new object();
    
    public PTTState PTTState
    {
        get
        {
            lock (_pttLock)
            {
                return _pttState;
            }
        }
        // The lock covers only the field swap, so concurrent callers each take effect in lock
        // order. The change line is printed only when the value differs: setting Active while
        // already Active prints nothing.
        private set
        {
            lock (_pttLock)
            {
                var oldState = _pttState;
                _pttState = value;
                if (oldState != value)
                {
                    Console.WriteLine($"PTT STATE CHANGE: {oldState} -> {value}");
                }
            }
        }
    }

    /// <summary>
    /// Every collaborator is created here, but no messages are handled until Initialize is awaited.
    /// The pipe name must match the one the other end of the bridge opens.
    /// </summary>
    public Coordinator()
    {
        logger = AquaLogger.Shared;
        keyboardManager = new KeyboardManager();
        contextGatherer = new ContextGatherer();
        changeApplier = new PasteChangeApplier();
        audioManager = new WindowsAudioManager();

        var transport = new NamedPipeTransport("aqua-bridge-pipe");
        messageBroker = new MessageBroker(transport);

        // Registers this instance as the keyboard delegate so hook events reach the
        // KeyboardManagerDid methods below.
        Setup();
    }
    
    /// <summary>
    /// Applies the dev preset and marks the bridge bootstrapped without sending a bootstrap ack.
    /// The flag flips only after the configuration step has been awaited.
    /// </summary>
    public async void SetupDev()
    {
        await HandleConfigurationChange(devConfig);
        isBootstrapped = true;
    }

    private void Setup()
    {
        keyboardManager.Delegate = this;
    }

    /// <summary>
    /// A failure here is only logged. In that case no handler is registered and isBrokerInitialized
    /// stays false, so StartPTT refuses to begin a session.
    /// </summary>
    public async Task Initialize()
    {
        try
        {
            await messageBroker.Initialize();
            isBrokerInitialized = true;
            SubscribeToMessages();
        }
        catch (Exception error)
        {
            logger.Error("Failed to initialize message broker:", error);
        }
    }

    private void SubscribeToMessages()
    {
        messageBroker.SetMessageHandler(HandleMessage);
    }

    /// <summary>
    /// Dispatches on message type. Where a type carries a payload and that payload is missing or of
    /// the wrong type, the case does nothing, and only the bootstrap case logs it. PTT requests
    /// carry no payload and run synchronously within this handler call.
    /// </summary>
    private async Task HandleMessage(Message message)
    {
        switch (message.Type)
        {
            case MessageType.Paste:
                if (message.GetPayload<string>() is string pasteText) await HandleInsert(pasteText);
                break;

            case MessageType.Copy:
                if (message.GetPayload<string>() is string copyText) await HandleCopy(copyText);
                break;

            case MessageType.Bootstrap:
                if (message.GetPayload<BootstrapPayload>() is BootstrapPayload bootstrapPayload)
                {
                    Console.WriteLine("Received bootstrap message with config: {0}", bootstrapPayload.Config);
                    await HandleBootstrap(bootstrapPayload);
                }
                else
                {
                    Console.WriteLine("Received bootstrap message with null payload");
                }
                break;

            case MessageType.Heartbeat:
                if (message.GetPayload<HeartbeatPayload>() is HeartbeatPayload heartbeatPayload)
                {
                    HandleHeartbeat(heartbeatPayload);
                }
                break;

            case MessageType.PttStartRequest:
                StartPTT();
                break;

            case MessageType.PttStopRequest:
                StopPTT(hard: false);
                break;

            case MessageType.PttCancelRequest:
                CancelPTT();
                break;

            case MessageType.PttLockRequest:
                LockPTT();
                break;
                
            case MessageType.StateSync:
                if (message.GetPayload<StateSyncPayload>() is StateSyncPayload stateSyncPayload)
                {
                    HandleStateSync(stateSyncPayload);
                }
                break;

            case MessageType.ConfigurationChange:
                Console.WriteLine("Received configuration change");
                if (message.GetPayload<BridgeConfig>() is BridgeConfig changeConfig)
                {
                    await HandleConfigurationChange(changeConfig);
                }
                break;

            case MessageType.IsRecordingShortcut:
                if (message.GetPayload<IsRecordingShortcutPayload>() is IsRecordingShortcutPayload recordingPayload)
                {
                    keyboardManager.SetIsRecordingShortcut(recordingPayload.IsRecording);
                }
                break;
                
            case MessageType.MuteBackgroundAudio:
                audioManager.Mute();
                break;
                
            case MessageType.UnmuteBackgroundAudio:
                HandleUnmute();
                break;

            default:
                logger.Error($"Unhandled message: {message.Type}");
                break;
        }
    }

    /// <summary>
    /// Overwrites the local state with the one in the message without sending anything back; the
    /// setter still logs a real change.
    /// </summary>
    private void HandleStateSync(StateSyncPayload payload)
    {
        PTTState = payload.PttState;
    }

    /// <summary>
    /// Gathers fresh context before inserting and gives the applier a callback that re-runs
    /// GetContext with the accessibility texts it supplies. A PasteAck with the success flag and a
    /// Unix-seconds timestamp is sent whether or not the insert succeeded.
    /// </summary>
    private async Task HandleInsert(string text)
    {
        currentContext = await contextGatherer.GetContext(false);

        bool success = await changeApplier.Insert(text, currentContext, async (axTexts) =>
        {
            return await contextGatherer.GetContext(axTexts);
        });

        var ackMessage = Message.Create(MessageType.PasteAck, new PasteAckPayload(
            success,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        ));

        try
        {
            messageBroker.SendMessage(ackMessage);
        }
        catch (Exception error)
        {
            logger.Error("Failed to send paste ack:", error);
        }
    }

    private async Task HandleCopy(string text)
    {
        await changeApplier.CopyToClipboard(text);
    }

    /// <summary>
    /// Configuration, including keyboard monitoring, is applied before the ack goes out, and the
    /// payload's session id is echoed back. isBootstrapped is set only if sending the ack did not
    /// throw.
    /// </summary>
    private async Task HandleBootstrap(BootstrapPayload payload)
    {
        await HandleConfigurationChange(payload.Config);

        var ackMessage = Message.Create(MessageType.BootstrapAck, new BootstrapAckPayload(
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            payload.SessionId,
            "unset"
        ));

        try
        {
            messageBroker.SendMessage(ackMessage);
            isBootstrapped = true;
        }
        catch (Exception error)
        {
            logger.Error("Failed to send bootstrap ack:", error);
        }
    }

    /// <summary>
    /// Replies at once with the sender's session id and a Unix-seconds timestamp; no state is
    /// touched.
    /// </summary>
    private void HandleHeartbeat(HeartbeatPayload payload)
    {
        var ackMessage = Message.Create(MessageType.HeartbeatAck, new HeartbeatAckPayload(
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            payload.SessionId
        ));

        try
        {
            messageBroker.SendMessage(ackMessage);
        }
        catch (Exception error)
        {
            logger.Error("Failed to send heartbeat ack:", error);
        }
    }

    /// <summary>
    /// The parameter shadows the field, hence this.config. Keyboard monitoring is reconfigured
    /// through UIThreadService on the UI thread, and that dispatch is awaited.
    /// </summary>
    private async Task HandleConfigurationChange(BridgeConfig config)
    {
        this.config = config;
        changeApplier.AvoidClipboardHistory = config.AvoidClipboardHistory;
        await UIThreadService.Instance.InvokeAsync(() =>
        {
            keyboardManager.SetupMonitoring(config);
        });
    }

    private void StartPTT()
    {
        // Refused until both bootstrap and broker initialization have happened. The refusal is
        // reported back as an Error message, and the state is left unchanged.
        if (!isBootstrapped || !isBrokerInitialized)
        {
            try
            {
                messageBroker.SendMessage(Message.Create(MessageType.Error, "System bridge not bootstrapped or broker not initialized"));
            }
            catch (Exception error)
            {
                logger.Error("Failed to send error message:", error);
            }
            return;
        }

        try
        {
            // The start timestamp is in Unix milliseconds, unlike the second-resolution acks.
            // State becomes Active and SendContext starts only after the send returns, so a
            // throwing send leaves the state untouched and gathers no context.
            messageBroker.SendMessage(Message.Create(MessageType.PttStart, new PttStartPayload(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            )));
            PTTState = PTTState.Active;

            SendContext();
        }
        catch (Exception error)
        {
            logger.Error("Failed to send PTT start:", error);
        }
    }

    /// <summary>
    /// Fire-and-forget: context is gathered on the thread pool so StartPTT returns at once, and the
    /// browser URL cache is cleared before every gather.
    /// </summary>
    private void SendContext()
    {
        Task.Run(async () =>
        {
            try
            {
                contextGatherer.ClearBrowserUrlCache();
                currentContext = await contextGatherer.GetContext(true);
                // Re-checked after the await because the session may have been stopped or
                // cancelled while gathering. For example, a start followed by a quick release
                // leaves the state Released, and no ContextUpdate is sent.
                if (PTTState == PTTState.Active || PTTState == PTTState.Locked)
                {
                    var message = Message.Create(MessageType.ContextUpdate, currentContext);
                    messageBroker.SendMessage(message);
                }
            }
            catch (Exception error)
            {
                logger.Error("Failed to send context:", error);
            }
        });
    }

    /// <summary>
    /// Unmuting and cancelling any scheduled stop happen before the send, so they run even if
    /// sending PttStop throws. A hard stop goes straight to Inactive; a normal stop goes to
    /// Released.
    /// </summary>
    private void StopPTT(bool hard)
    {
        HandleUnmute();
        keyboardManager.CancelScheduledStop();
        try
        {
            messageBroker.SendMessage(Message.Create(MessageType.PttStop, new PttStopPayload(hard)));
            PTTState = hard ? PTTState.Inactive : PTTState.Released;
            currentContext = null;
        }
        catch (Exception error)
        {
            logger.Error("Failed to send PTT stop:", error);
        }
    }

    /// <summary>
    /// Unlike StopPTT, the state reset and the unmute come after the send. If sending PttCancel
    /// throws, the state and the audio mute stay as they were.
    /// </summary>
    private void CancelPTT()
    {
        try
        {
            messageBroker.SendMessage(Message.Create(MessageType.PttCancel));
            PTTState = PTTState.Inactive;
            HandleUnmute();
            currentContext = null;
        }
        catch (Exception error)
        {
            logger.Error("Failed to send PTT cancel:", error);
        }
    }
    
    private void HandleUnmute()
    {
        audioManager.Unmute();
    }

    /// <summary>
    /// Locked counts as a live session in SendContext's re-check, so a context gathered during a
    /// lock is still sent.
    /// </summary>
    private void LockPTT()
    {
        try
        {
            messageBroker.SendMessage(Message.Create(MessageType.PttLock));
            PTTState = PTTState.Locked;
        }
        catch (Exception error)
        {
            logger.Error("Failed to send PTT lock:", error);
        }
    }

    #region KeyboardManagerDelegate

    /// <summary>
    /// Hook callbacks hand PTT work to the thread pool, so the keyboard callback returns without
    /// waiting on the pipe send. Two requests queued this way have no fixed order between them.
    /// </summary>
    public void KeyboardManagerDidRequestStart()
    {
        Task.Run(this.StartPTT);
    }

    public void KeyboardManagerDidRequestStop(bool hard)
    {
        Task.Run(() => StopPTT(hard));
    }

    public void KeyboardManagerDidRequestCancel()
    {
        Task.Run(this.CancelPTT);
    }

    public void KeyboardManagerDidRequestLock()
    {
        Task.Run(this.LockPTT);
    }

    /// <summary>
    /// Sent inline on the calling thread, unlike the PTT callbacks.
    /// </summary>
    public void KeyboardManagerDidRequestPasteLastTranscript()
    {
        try
        {
            messageBroker.SendMessage(Message.Create(MessageType.PasteLastTranscript));
        }
        catch (Exception error)
        {
            logger.Error("Failed to send paste last transcript request:", error);
        }
    }

    /// <summary>
    /// The error string from KeyboardManager is forwarded unchanged as the Error message payload.
    /// </summary>
    public void KeyboardManagerDidFail(string error)
    {
        Task.Run(() =>
        {
            try
            {
                messageBroker.SendMessage(Message.Create(MessageType.Error, error));
            }
            catch (Exception err)
            {
                logger.Error("Failed to send keyboard error:", err);
            }
        });
    }

    /// <summary>
    /// Sent inline on the calling thread with the key name and timestamp exactly as KeyboardManager
    /// reports them.
    /// </summary>
    public void KeyboardManagerDidDetectKeyDown(string key, double timestamp)
    {
        try
        {
            messageBroker.SendMessage(Message.Create(MessageType.KeyDown, new KeyDownPayload(key, timestamp)));
        }
        catch (Exception error)
        {
            logger.Error("Failed to send key down message:", error);
        }
    }

    #endregion
    #region IAsyncDisposable

    private bool _disposed = false;

    /// <summary>
    /// Tears down in a fixed order: keyboard manager first, then broker, context gatherer and
    /// audio. _disposed is set only after all four succeed, so if one throws, a later call runs the
    /// whole sequence again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            keyboardManager.Dispose();
            await messageBroker.DisposeAsync();
            contextGatherer.Dispose();
            await audioManager.DisposeAsync();
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }

    #endregion
}
