using FlaUI.Core.AutomationElements;
using FlaUI.UIA3;
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

/// <summary>
/// Console bridge whose output is read by a parent process; "&lt;||READY||&gt;" is the line that
/// signals startup has finished.
/// </summary>
class Program
{
    private static Coordinator? coordinator;

    [STAThread]
    static async Task Main(string[] args)
    {
        Console.WriteLine("Program starting...");
        // Only logs; an unhandled exception still ends the process.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            Console.WriteLine($"Unhandled exception: {e.ExceptionObject}");
        };

        // Disposed last, after the coordinator, since the coordinator uses the UI thread during
        // shutdown.
        using var _ = UIThreadService.Instance;
        var coordinator = Program.coordinator = new Coordinator();
        try
        {
            await coordinator.Initialize();
            // --dev applies the fixed dev configuration, for running without the main app.
            if (args.Contains("--dev"))
                coordinator.SetupDev();
            Console.WriteLine("Bridge started successfully.");
            Console.WriteLine("<||READY||>");

            // Block until process is terminated
            var tcs = new TaskCompletionSource<bool>();
            // Ctrl+C is the only shutdown path here; it is cancelled so that the process lives on
            // through the shutdown below, and a second Ctrl+C during it changes nothing.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; tcs.TrySetResult(true); };
            await tcs.Task;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Critical Error: {ex.Message}");
            Console.WriteLine($"Stack trace: {ex.StackTrace}");
        }
        finally
        {
            if (coordinator != null)
                await coordinator.DisposeAsync();
        }
    }
}
