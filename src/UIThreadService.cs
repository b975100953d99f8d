using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenviTro.Keyboard;

/// <summary>
/// One dedicated STA thread per process running a Windows Forms message loop. The global keyboard
/// hook is installed there, and clipboard work is marshalled there through InvokeAsync.
/// </summary>
public sealed class UIThreadService : IDisposable
{
    private static readonly Lazy<UIThreadService> _instance = new Lazy<UIThreadService>(() => new UIThreadService());
    public static UIThreadService Instance => _instance.Value;

    /// <summary>
    /// Installed on the UI thread before Instance returns.
    /// </summary>
    public GlobalKeyboardHook KeyboardHook { get; private set; }

    private readonly Thread thread;
    /// <summary>
    /// A window-less control whose handle lives on the UI thread; BeginInvoke on it queues work to
    /// the message loop.
    /// </summary>
    private Control invoker;

    private UIThreadService()
    {
        Exception? startupError = null;
        using var ready = new ManualResetEventSlim();
        thread = new Thread(() =>
        {
            try
            {
                invoker = new Control();
                _ = invoker.Handle;
                KeyboardHook = new GlobalKeyboardHook();
            }
            catch (Exception ex)
            {
                startupError = ex;
            }
            ready.Set();
            if (startupError == null)
                Application.Run();
        })
        {
            IsBackground = true,
            Name = "UIThreadService"
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        if (startupError != null)
            throw new InvalidOperationException($"UI thread failed to start: {startupError.Message}", startupError);
    }

    /// <summary>
    /// Completes once the action ran on the UI thread, or faults with what it threw.
    /// </summary>
    public Task InvokeAsync(Action action)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        invoker.BeginInvoke(new Action(() =>
        {
            try
            {
                action();
                completion.SetResult(true);
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        }));
        return completion.Task;
    }

    /// <summary>
    /// Removes the hook and ends the message loop, then waits for the thread to finish.
    /// </summary>
    public void Dispose()
    {
        invoker.BeginInvoke(new Action(() =>
        {
            KeyboardHook.Dispose();
            invoker.Dispose();
            Application.ExitThread();
        }));
        thread.Join();
    }
}
