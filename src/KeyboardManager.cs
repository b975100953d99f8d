using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms; // For Keys enum
using ZenviTro.Keyboard;


/// <summary>
/// Configure and run global keyboard hooks using Win32 APIs
/// </summary>
public class KeyboardManager : IDisposable
{

    // Configs
    private readonly double doublePressThresholdSeconds = 0.4;
    /// <summary>
    /// Sorted by descending Priority in SetupMonitoring, so FindMatchingHotkey returns the
    /// highest-priority match first; ties keep config order.
    /// </summary>
    private List<Hotkey> hotkeys = new List<Hotkey>();
    /// <summary>
    /// Virtual-key codes seen going down and not yet up; a code is added once, so auto-repeat downs
    /// take the "already present" branch in HandleKeyDown.
    /// </summary>
    private HashSet<uint> currentlyPressedKeys = new HashSet<uint>();
    private readonly double cooldownDurationSeconds = 0.3;

    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    // Delegate for receiving events
    private IKeyboardEventDelegate _delegate;
    /// <summary>
    /// Throws on read when unset, so every hook callback that reaches Delegate fails loudly instead
    /// of silently dropping a request.
    /// </summary>
    public IKeyboardEventDelegate Delegate
    {
        get => _delegate ?? throw new InvalidOperationException("KeyboardManager delegate not set");
        set => _delegate = value;
    }

    private object _hotkeyStateLock = new object();
    private DateTime? lastKeyPressTime;
    private CancellationTokenSource _stopCancellation;
    private Hotkey activeHotkey;
    private bool isRecordingShortcut;
    private bool isInCooldown;
    private CancellationTokenSource _cooldownCancellation;
    /// <summary>
    /// Keys whose down event was swallowed; an Alt or Win key listed here is not counted as
    /// reaching the foreground app, so no neutralising key is sent for it.
    /// </summary>
    private readonly HashSet<uint> _swallowedDowns = new HashSet<uint>();

    // GCHandle for pinned delegate reference
    private System.Runtime.InteropServices.GCHandle _delegateHandle;
    private bool _disposed = false;
    private GlobalKeyboardHook _globalHook;

    /// <summary>
    /// Set up hotkey monitoring.
    /// </summary>
    /// <param name="config">Configuration containing hotkey definitions</param>
    public void SetupMonitoring(BridgeConfig config)
    {
        if (_delegate == null)
        {
            throw new InvalidOperationException("KeyboardManager delegate must be set before monitoring can begin");
        }

        // Initial cleanup for safety
        StopListening();

        hotkeys.Clear();

        // Configure hotkeys from config
        foreach (var shortcut in config.Shortcuts)
        {
            try
            {
                // Hold shortcuts get priority 0, lock 1, cancel and paste-last 2, so when a lock
                // chord contains a hold chord the lock one wins.
                var hotkey = new Hotkey(shortcut, HotkeyAction.ActivateWhileHeld, HotkeyMatchType.Subset, 0);
                hotkeys.Add(hotkey);
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine($"Unable to parse shortcut: {shortcut} - {ex.Message}");
            }
        }

        // Configure lock shortcuts
        foreach (var lockShortcut in config.LockShortcuts)
        {
            try
            {
                var hotkey = new Hotkey(lockShortcut, HotkeyAction.Lock, HotkeyMatchType.Subset, 1);
                hotkeys.Add(hotkey);
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine($"Unable to parse lock shortcut: {lockShortcut} - {ex.Message}");
            }
        }

        // Configure cancel shortcut
        if (!string.IsNullOrEmpty(config.CancelShortcut))
        {
            try
            {
                var hotkey = new Hotkey(config.CancelShortcut, HotkeyAction.Cancel, HotkeyMatchType.Subset, 2);
                hotkeys.Add(hotkey);
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine($"Failed to create Cancel hotkey - {ex.Message}");
            }
        }

        // Configure paste-last shortcut
        if (!string.IsNullOrEmpty(config.PasteLastShortcut))
        {
            try
            {
                var hotkey = new Hotkey(config.PasteLastShortcut, HotkeyAction.PasteLastTranscript, HotkeyMatchType.Subset, 2);
                hotkeys.Add(hotkey);
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine($"Failed to create PasteLast hotkey from: {config.PasteLastShortcut} - {ex.Message}");
            }
        }

        // Sort hotkeys by priority (highest first)
        hotkeys = hotkeys.OrderByDescending(h => h.Priority).ToList();

        // Start listening
        StartListening();
    }
    public void RemoveMonitoring()
    {
        StopListening();
    }

    #region Event Monitoring
    private void StartListening()
    {
        // Install the hook (idempotent) and re-subscribe
        StopListening();
        // Resubscribes to the shared hook owned by UIThreadService rather than installing one;
        // StopListening first prevents a double subscription.
        _globalHook = UIThreadService.Instance.KeyboardHook
                      ?? throw new InvalidOperationException("GlobalKeyboardHook not initialised");
        _globalHook.KeyDownOrUp += GlobalHook_KeyDownOrUp;
    }

    private void StopListening()
    {
        // First unsubscribe from events
        if (_globalHook != null)
        {
            _globalHook.KeyDownOrUp -= GlobalHook_KeyDownOrUp;
            _globalHook = null;
        }

        // Then clean up any remaining resources
        if (_delegateHandle.IsAllocated)
        {
            _delegateHandle.Free();
        }

        // Reset state
        currentlyPressedKeys.Clear();
        lastKeyPressTime = null;
        // Clears pending stop so a stop scheduled before reconfiguration cannot fire afterwards.
        CancelScheduledStop();
    }

    public void SetIsRecordingShortcut(bool isRecording)
    {
        isRecordingShortcut = isRecording;
        Console.WriteLine($"Is recording shortcut: {isRecording}");
    }

    private Hotkey FindMatchingHotkey()
    {
        if (hotkeys.Count == 0) return null;

        // Since hotkeys are sorted by priority, the first match will be highest priority
        foreach (var hotkey in hotkeys)
        {
            bool isMatch = false;

            switch (hotkey.MatchType)
            {
                // Exact needs every group hit and as many pressed keys as groups, e.g. groups
                // {Ctrl},{Space} match only when exactly two keys are down.
                case HotkeyMatchType.Exact:
                    // For exact matching, ensure all keys match exactly
                    int matchCount = 0;
                    foreach (var group in hotkey.KeyCodeGroups)
                    {
                        if (group.Any(k => currentlyPressedKeys.Contains(k)))
                        {
                            matchCount++;
                        }
                    }

                    // For exact match, all groups must be matched and the total keys pressed must match
                    isMatch = (matchCount == hotkey.KeyCodeGroups.Count) &&
                              (hotkey.KeyCodeGroups.Count == currentlyPressedKeys.Count);
                    break;

                // Each group lists alternative codes (e.g. left or right variant); one pressed
                // code per group satisfies it, and extra pressed keys are ignored.
                case HotkeyMatchType.Subset:
                    // For subset matching (default), allow extra keys but require all hotkey keys
                    isMatch = hotkey.KeyCodeGroups.All(group =>
                                 group.Any(k => currentlyPressedKeys.Contains(k))
                               );
                    break;
            }

            if (isMatch)
            {
                return hotkey;
            }
        }

        return null;
    }

    // helper that decides whether we need to neutralise AltGr later
    private bool IsWindowsOrAltKeyPressedAndNotSuppressed()
    {
        // VK-codes for LeftWin, RightWin, LeftAlt, RightAlt
        const uint VK_LEFT_WIN = 0x5B;   // 91
        const uint VK_RIGHT_WIN = 0x5C;   // 92
        const uint VK_LEFT_ALT = 0xA4;   // 164
        const uint VK_RIGHT_ALT = 0xA5;   // 165 AltGr

        // true when the key is down **and** we did not swallow that down
        bool WinDownEffective = (currentlyPressedKeys.Contains(VK_LEFT_WIN) && !_swallowedDowns.Contains(VK_LEFT_WIN))
                              || (currentlyPressedKeys.Contains(VK_RIGHT_WIN) && !_swallowedDowns.Contains(VK_RIGHT_WIN));

        // A swallowed Alt or Win down never reached the foreground app, so releasing it cannot
        // open a menu or Start; only unswallowed ones need neutralising.
        bool AltDownEffective = (currentlyPressedKeys.Contains(VK_LEFT_ALT) && !_swallowedDowns.Contains(VK_LEFT_ALT))
                              || (currentlyPressedKeys.Contains(VK_RIGHT_ALT) && !_swallowedDowns.Contains(VK_RIGHT_ALT));

        return WinDownEffective || AltDownEffective;
    }

    /// <summary>
    /// Process a key down event. Returns true if the event should be swallowed.
    /// </summary>
    private bool HandleKeyDown(uint keyCode)
    {
        // If we're recording a shortcut, capture the key
        if (isRecordingShortcut)
        {
            Console.WriteLine($"Recording shortcut: {keyCode}");
            // Let the event pass through without triggering any actions
            return false;
        }

        // Captured before the new key is added so a chord that grows into a different,
        // higher-priority hotkey still triggers.
        bool wasMatching = (activeHotkey != null);

        // Add to pressed keys if not already present
        if (!currentlyPressedKeys.Contains(keyCode))
        {
            currentlyPressedKeys.Add(keyCode);

            // Check for hotkey match
            var matchingHotkey = FindMatchingHotkey();

            // Fires only when the match is new or different; pressing an unrelated extra key while
            // the same hotkey is held does not retrigger it.
            if (matchingHotkey != null && (!wasMatching || activeHotkey != matchingHotkey))
            {
                // Trigger immediately
                bool swallow = TriggerHotkeyAction(matchingHotkey);
                if (swallow)
                {
                    // 1. eat the modifier/trigger key *down* as well
                    // 2. neutralise Alt / Windows / AltGr **before** marking hotkey active
                    if (IsWindowsOrAltKeyPressedAndNotSuppressed())
                    {
                        // down + up of a harmless virtual key, tagged in dwExtraInfo
                        keybd_event(0xFE, 0, 0, (UIntPtr)0x41515541);
                        // The injected events are flagged as injected, so GlobalHook_KeyDownOrUp
                        // drops them before they reach this state machine.
                        keybd_event(0xFE, 0, KEYEVENTF_KEYUP, (UIntPtr)0x41515541);
                    }
                    activeHotkey = matchingHotkey;
                    // Only the key that completed the chord is recorded; earlier chord keys
                    // already went through unswallowed.
                    _swallowedDowns.Add(keyCode);
                    return true; // swallow
                }
            }
        }
        else
        {
            // Handle repeated key presses for hold mode
            if (activeHotkey != null && activeHotkey.AllKeyCodes.Contains(keyCode))
            {
                // Already in hold mode, ignore repeated key presses
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Process a key up event.
    /// </summary>
    private void HandleKeyUp(uint keyCode)
    {
        // Removed before the active-hotkey check so a later unrelated press of the same key is not
        // treated as swallowed.
        _swallowedDowns.Remove(keyCode);

        // Computed before removal; keys outside the active chord never end it.
        bool keyInShortcut = (activeHotkey != null && activeHotkey.AllKeyCodes.Contains(keyCode));
        currentlyPressedKeys.Remove(keyCode);

        if (!keyInShortcut)
        {
            return;
        }

        // Check if hotkey should be released
        if (activeHotkey != null && FindMatchingHotkey() == activeHotkey)
        {
            // Still matching, not really released
            return;
        }

        if (activeHotkey != null)
        {
            var releasedHotkey = activeHotkey;
            activeHotkey = null;

            HandleHotkeyRelease(releasedHotkey);
        }
    }

    /// <summary>
    /// Trigger a hotkey action.
    /// </summary>
    /// <param name="hotkey">The hotkey that was triggered</param>
    /// <returns>True if the event should be swallowed</returns>
    private bool TriggerHotkeyAction(Hotkey hotkey)
    {
        // During the 0.3 s after a stop, matched keys are still swallowed but ignored, so a
        // bouncing or repeated press cannot immediately restart.
        if (isInCooldown)
        {
            return true; // Swallow but ignore hotkey action
        }

        PTTState currentState = Delegate.PTTState;

        switch (hotkey.Action)
        {
            case HotkeyAction.ActivateWhileHeld:
                // Handle activation
                HandleActivationHotkeyPressed(currentState);
                return true; // Swallow event

            case HotkeyAction.Lock:
                HandleLockHotkeyPressed(currentState);
                return true; // Swallow event

            case HotkeyAction.PasteLastTranscript:
                HandlePasteLastTranscriptHotkey();
                return true; // Swallow event

            case HotkeyAction.Cancel:
                if (currentState == PTTState.Active || currentState == PTTState.Locked || currentState == PTTState.Finalizing)
                {
                    Delegate.KeyboardManagerDidRequestCancel();
                    return true; // Swallow event
                }
                // Returning false lets the cancel key (e.g. Escape) reach the foreground app when
                // there is no session to cancel.
                return false; // Don't swallow if nothing to cancel

            default:
                return false;
        }
    }
    /// <summary>
    /// Handle release of keys in a hotkey combination.
    /// </summary>
    private void HandleHotkeyRelease(Hotkey hotkey)
    {
        if (hotkey.Action == HotkeyAction.ActivateWhileHeld)
        {
            HandleActivateHotkeyReleased();
        }
        // Lock actions are triggered on key down only, no actions needed on key up
    }
    #endregion

    #region Controller Interface

    private void HandleActivationHotkeyPressed(PTTState currentState)
    {
        // Check for double press
        if (currentState == PTTState.Active && lastKeyPressTime != null)
        {
            double timeSinceLast = (DateTime.Now - lastKeyPressTime.Value).TotalSeconds;
            if (timeSinceLast <= doublePressThresholdSeconds)
            {
                // Double press detected - enter lock mode
                CancelScheduledStop();
                Delegate.KeyboardManagerDidRequestLock();
                return;
            }
        }

        // Not a double press
        if (currentState == PTTState.Locked)
        {
            RequestStop(false);
        }
        else if (currentState == PTTState.Finalizing)
        {
            RequestStop(true);
        }
        else
        {
            // Update for next potential double-press
            lastKeyPressTime = DateTime.Now;
            // A stop still scheduled by an earlier quick tap would end the session while held.
            CancelScheduledStop();

            // Start transcribing if not already active
            Delegate.KeyboardManagerDidRequestStart();
        }
    }

    private void HandleLockHotkeyPressed(PTTState currentState)
    {
        switch (currentState)
        {
            case PTTState.Inactive:
            case PTTState.Active:
                // Cancel any scheduled stop when entering lock mode
                CancelScheduledStop();
                Delegate.KeyboardManagerDidRequestLock();
                break;
            case PTTState.Locked:
                // Locked by lock hotkey, stop
                RequestStop(false);
                break;
            case PTTState.Finalizing:
                // Finalizing, hard stop
                RequestStop(true);
                break;
            default:
                break;
        }
    }

    private void HandlePasteLastTranscriptHotkey()
    {
        Delegate?.KeyboardManagerDidRequestPasteLastTranscript();
    }

    private void HandleActivateHotkeyReleased()
    {
        // Check if we're in Active state and not in a locked transition
        if (Delegate.PTTState == PTTState.Active)
        {
            // For potential double-press, schedule a stop after a delay
            if (lastKeyPressTime != null &&
                (DateTime.Now - lastKeyPressTime.Value).TotalSeconds < doublePressThresholdSeconds)
            {
                // This allows time for a second press to make it a double-press
                ScheduleStop(doublePressThresholdSeconds);
            }
            else
            {
                // Not a double press opportunity, stop immediately
                ForceReleaseAllKeys();
                RequestStop(false);
            }
        }
    }

    private void RequestStop(bool hard)
    {
        // Reentrant: callers already hold this lock when coming from the hook callback.
        lock (_hotkeyStateLock)
        {
            Delegate.KeyboardManagerDidRequestStop(hard);
            StartCooldown();
        }
    }

    /// <summary>
    /// Start a cooldown period after stop-transcribing
    /// </summary>
    private void StartCooldown()
    {
        CancelCooldown();
        isInCooldown = true;
        _cooldownCancellation = new CancellationTokenSource();

        // The continuation runs on the thread pool; a cancelled delay leaves the flag to whoever
        // cancelled it, so a newer cooldown is not cut short.
        Task.Delay(TimeSpan.FromSeconds(cooldownDurationSeconds), _cooldownCancellation.Token)
           .ContinueWith(t =>
           {
               if (!t.IsCanceled)
               {
                   isInCooldown = false;
               }
           }, TaskScheduler.Default);
    }

    private void CancelCooldown()
    {
        _cooldownCancellation?.Cancel();
        _cooldownCancellation?.Dispose();
        _cooldownCancellation = null;
        isInCooldown = false;
    }

    /// <summary>
    /// Force-release any stuck keys
    /// </summary>
    private void ForceReleaseAllKeys()
    {
        if (currentlyPressedKeys.Count == 0) return;

        uint[] keysToRelease;
        lock (_hotkeyStateLock)
        {
            // Cleared before replaying, so each HandleKeyUp sees the key already gone;
            // activeHotkey is cleared and released at most once.
            keysToRelease = currentlyPressedKeys.ToArray();
            currentlyPressedKeys.Clear();
        }

        foreach (var keyCode in keysToRelease)
        {
            // Synthesize key up event
            HandleKeyUp(keyCode);
        }
    }

    /// <summary>
    /// Cancel a scheduled stop
    /// </summary>
    public void CancelScheduledStop()
    {
        _stopCancellation?.Cancel();
        _stopCancellation?.Dispose();
        _stopCancellation = null;
    }


    /// <summary>
    /// Schedule a stop after a delay
    /// </summary>
    private async void ScheduleStop(double interval = 0.4)
    {
        try
        {
            // Cancel any existing scheduled stop
            CancelScheduledStop();

            // Create a new cancellation token
            _stopCancellation = new CancellationTokenSource();

            // Wait for the specified interval
            await Task.Delay(TimeSpan.FromSeconds(interval), _stopCancellation.Token);

            // If we reach here, the task wasn't cancelled, so perform the stop
            Delegate?.KeyboardManagerDidRequestStop(false);
        }
        catch (OperationCanceledException)
        {
            // Task was cancelled, do nothing
        }
        catch (Exception ex)
        {
            Delegate?.KeyboardManagerDidFail($"ScheduleStop failed: {ex.Message}");
        }
    }
    #endregion

    #region IDisposable Implementation

    public void Dispose()
    {
        if (!_disposed)
        {
            RemoveMonitoring();
            _stopCancellation?.Dispose();
            _cooldownCancellation?.Dispose();
            _disposed = true;
        }
    }

    #endregion

    private string HotkeyToDebugString(Hotkey hk)
    {
        if (hk == null) return "null";
        return $"{string.Join("+", hk.AllKeyCodes.Select(k => ((Keys)k).ToString()))} " +
               $"[Action: {hk.Action}, MatchType: {hk.MatchType}]";
    }
    private void GlobalHook_KeyDownOrUp(object? sender, GlobalKeyboardHookEventArgs e)
    {
        bool handled = false;

        // Serialises hook callbacks with RequestStop and ForceReleaseAllKeys so pressed-key state
        // is changed by one thread at a time.
        lock (_hotkeyStateLock)                 // keep state-machine single-threaded
        {
            // Also drops the 0xFE neutralising keys injected by HandleKeyDown, so they never enter
            // currentlyPressedKeys.
            if (e.IsInjected)                   // ignore synthetic keys
                return;

            if (!e.IsUp)           // KEYDOWN / SYS_KEYDOWN
            {
                handled = HandleKeyDown((uint)e.KeyCode);

                // report Escape key presses to the delegate
                if (e.KeyCode == Keys.Escape)
                {
                    Delegate.KeyboardManagerDidDetectKeyDown("Escape",
                                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

                }
            }
            else                            // KEYUP / SYS_KEYUP
            {
                HandleKeyUp((uint)e.KeyCode);
            }
        }

        // Set outside the lock; only key downs are ever marked handled, key ups always pass
        // through.
        if (handled)
            e.Handled = true;
    }
}
