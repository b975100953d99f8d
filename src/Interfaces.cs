using System;
using System.Threading.Tasks;

/// <summary>
/// What KeyboardManager reports to, and the PTT state its rules read.
/// </summary>
public interface IKeyboardEventDelegate
{
    PTTState PTTState { get; }
    void KeyboardManagerDidRequestStart();
    void KeyboardManagerDidRequestStop(bool hard);
    void KeyboardManagerDidRequestCancel();
    void KeyboardManagerDidRequestLock();
    void KeyboardManagerDidRequestPasteLastTranscript();
    void KeyboardManagerDidFail(string error);
    void KeyboardManagerDidDetectKeyDown(string key, double timestamp);
}

/// <summary>
/// Puts dictated text into the focused app.
/// </summary>
public interface IChangeApplier
{
    bool AvoidClipboardHistory { get; set; }
    Task<bool> Insert(string text, Context context, Func<bool, Task<Context>> getContext);
    Task<bool> CopyToClipboard(string text);
}
