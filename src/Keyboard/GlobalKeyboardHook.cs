namespace ZenviTro.Keyboard;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class GlobalKeyboardHookEventArgs : EventArgs
{
    public GlobalKeyboardHookEventArgs(Keys keyCode, bool isUp, bool isInjected)
    {
        KeyCode = keyCode;
        IsUp = isUp;
        IsInjected = isInjected;
    }

    public Keys KeyCode { get; }
    public bool IsUp { get; }
    /// <summary>
    /// Set for keys sent with keybd_event or SendInput rather than typed.
    /// </summary>
    public bool IsInjected { get; }
    /// <summary>
    /// Set by a handler to keep the key from the other hooks and the foreground app.
    /// </summary>
    public bool Handled { get; set; }
}

/// <summary>
/// A low-level (WH_KEYBOARD_LL) keyboard hook. On Windows it is called on the thread that installed
/// it, which must run a message loop.
/// </summary>
public sealed class GlobalKeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYUP = 0x0105;
    private const uint LLKHF_INJECTED = 0x10;

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    public event EventHandler<GlobalKeyboardHookEventArgs>? KeyDownOrUp;

    /// <summary>
    /// Held in a field so the delegate that native code calls is not collected.
    /// </summary>
    private readonly LowLevelKeyboardProc _proc;
    private IntPtr _hookHandle;

    public GlobalKeyboardHook()
    {
        _proc = HookCallback;
        _hookHandle = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, Marshal.GetHINSTANCE(typeof(GlobalKeyboardHook).Module), 0);
        if (_hookHandle == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0)
        {
            var data = Marshal.PtrToStructure<KeyboardManager.KBDLLHOOKSTRUCT>(lParam);
            var message = wParam.ToInt32();
            var args = new GlobalKeyboardHookEventArgs(
                (Keys)data.vkCode,
                message == WM_KEYUP || message == WM_SYSKEYUP,
                (data.flags & LLKHF_INJECTED) != 0);
            KeyDownOrUp?.Invoke(this, args);
            if (args.Handled)
                return (IntPtr)1;
        }
        return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hookHandle != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_hookHandle);
            _hookHandle = IntPtr.Zero;
        }
    }
}
