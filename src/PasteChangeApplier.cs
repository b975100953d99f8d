using FlaUI.Core.AutomationElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Pastes dictated text through the clipboard and synthetic Ctrl+V, running embedded &lt;|TAB|&gt;,
/// &lt;|ENTER|&gt; and &lt;|WAIT_n|&gt; commands in order between pasted segments.
/// </summary>
public class PasteChangeApplier : IChangeApplier
{
    /// <summary>
    /// When set, the clipboard is written with an extra format marking it to be skipped by
    /// clipboard monitors, and the previous text is restored after pasting.
    /// </summary>
    public bool AvoidClipboardHistory { get; set; } = false;
    /// <summary>
    /// Serialises clipboard access from overlapping Insert calls; every clipboard read or write in
    /// this class takes it on the UI thread.
    /// </summary>
    private readonly object _clipboardLock = new object();

    // VS Code-like application process names and window titles
    private static readonly HashSet<string> VsCodeLikeProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "code", "code.exe", "cursor", "cursor.exe", "vscodium", "vscodium.exe",
        "code-insiders", "code-insiders.exe", "antigravity.exe"
    };

    /// <summary>
    /// Matched as substrings of the lower-cased application name, so any name containing "cursor"
    /// counts as VS Code-like.
    /// </summary>
    private static readonly HashSet<string> VsCodeLikeWindowTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "visual studio code", "vscode", "cursor", "vscodium", "code - insiders", "antigravity"
    };

    // Slack application process names and window titles
    private static readonly HashSet<string> SlackProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "slack", "slack.exe"
    };

    private static readonly HashSet<string> SlackWindowTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "slack"
    };

    /// <summary>
    /// Returns false only when the clipboard could not be set; a failed save or restore is logged
    /// and the method still returns true.
    /// </summary>
    public async Task<bool> Insert(string text, Context context, Func<bool, Task<Context>> getContext)
    {
        // Only VS Code-like apps and Slack keep tagging syntax; elsewhere it is stripped before
        // command detection, so a stripped <|TAB|> never fires.
        var isVSCodeLike = IsVSCodeLikeApp(context.ActiveApplicationBundleId, context.ActiveApplication);
        var isSlack = IsSlackApp(context.ActiveApplicationBundleId, context.ActiveApplication);

        // Strip tagging syntax for non-VS Code/Slack apps
        if (!isVSCodeLike && !isSlack && ContainsTaggingSyntax(text))
        {
            text = StripTaggingSyntax(text);
        }

        // Check if text contains commands that need special processing
        if (ContainsCommands(text))
        {
            // Command text takes a separate path that pastes each segment on its own, with the
            // clipboard saved once and restored once around all of them.
            return await PerformCommandBasedPaste(text, context, getContext);
        }

        // For simple text without commands, use regular paste
        string? savedContents = null;

        // Save current clipboard contents if we need to avoid clipboard history
        if (AvoidClipboardHistory)
        {
            // Clipboard calls need the STA UI thread, so they are marshalled through
            // UIThreadService.
            await UIThreadService.Instance.InvokeAsync(() =>
            {
                lock (_clipboardLock)
                {
                    try
                    {
                        // Only text is saved; images or other formats on the clipboard are not
                        // preserved, and an empty clipboard restores as empty text.
                        savedContents = System.Windows.Forms.Clipboard.GetText();
                    }
                    catch (Exception e)
                    {
                        AquaLogger.Shared.Error($"Failed to get clipboard text: {e.Message}");
                    }
                }
            });
        }

        // Copy text to clipboard
        if (!await CopyToClipboard(text))
        {
            return false;
        }

        // Simulate Ctrl+V to paste
        SimulateCtrlV();

        // Restore previous clipboard contents if we avoided clipboard history
        if (AvoidClipboardHistory)
        {
            // Wait a bit for paste to complete before restoring clipboard
            await Task.Delay(750);
            // The 750 ms delay before this gives the target window time to read the clipboard;
            // restoring sooner could paste the old contents instead.
            await UIThreadService.Instance.InvokeAsync(() =>
            {
                lock (_clipboardLock)
                {
                    try
                    {
                        // Null means the read failed, so the clipboard is left holding the
                        // dictated text.
                        if (savedContents != null)
                        {
                            var dataObject = new System.Windows.Forms.DataObject();
                            dataObject.SetData(System.Windows.Forms.DataFormats.UnicodeText, true, savedContents);
                            // The empty marker format asks clipboard history and monitoring tools
                            // to ignore this entry, so the restored text is not recorded as new
                            // history either.
                            dataObject.SetData("ExcludeClipboardContentFromMonitorProcessing", false, string.Empty);
                            // Passing true keeps the data on the clipboard after this process
                            // exits.
                            System.Windows.Forms.Clipboard.SetDataObject(dataObject, true);
                        }
                    }
                    catch (Exception e)
                    {
                        AquaLogger.Shared.Error($"Failed to restore clipboard text: {e.Message}");
                    }
                }
            });
        }

        return true;
    }

    /// <summary>
    /// Returns false only when the clipboard write threw; the error is logged rather than rethrown.
    /// </summary>
    public async Task<bool> CopyToClipboard(string text)
    {
        bool success = true;
        await UIThreadService.Instance.InvokeAsync(() =>
        {
            lock (_clipboardLock)
            {
                try
                {
                    if (AvoidClipboardHistory)
                    {
                        var dataObject = new System.Windows.Forms.DataObject();
                        dataObject.SetData(System.Windows.Forms.DataFormats.UnicodeText, true, text);
                        dataObject.SetData("ExcludeClipboardContentFromMonitorProcessing", false, string.Empty);
                        System.Windows.Forms.Clipboard.SetDataObject(dataObject, true);
                    }
                    else
                    {
                        // Without AvoidClipboardHistory the text is set plainly and may appear in
                        // clipboard history.
                        System.Windows.Forms.Clipboard.SetText(text);
                    }
                }
                catch (Exception e)
                {
                    success = false;
                    AquaLogger.Shared.Error($"Failed to set clipboard text: {e.Message}");
                }
            }
        });
        return success;
    }

    // Virtual key codes
    private const byte VK_CONTROL = 0x11;
    private const byte VK_V = 0x56;
    private const byte VK_TAB = 0x09;
    private const byte VK_RETURN = 0x0D;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    // Timing for command-based paste
    private const int CLIPBOARD_READY_WAIT_MS = 25;
    /// <summary>
    /// Gives the target app time to finish reading the clipboard before the next segment overwrites
    /// it.
    /// </summary>
    private const int PASTE_OPERATION_WAIT_MS = 100;
    private const int FINAL_RESTORE_WAIT_MS = 50;

    // Extra info attached to simulated key events
    private static readonly nuint winapiIgnore = unchecked((nuint)1095849281);

#pragma warning disable SYSLIB1054
    [DllImport("user32.dll")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);
#pragma warning restore SYSLIB1054

    /// <summary>
    /// Press and release order matters: Ctrl must be held down before V and let go after it, or the
    /// target sees a bare V.
    /// </summary>
    private void SimulateCtrlV()
    {
        keybd_event(VK_CONTROL, 0, 0, winapiIgnore);
        keybd_event(VK_V, 0, 0, winapiIgnore);
        keybd_event(VK_V, 0, KEYEVENTF_KEYUP, winapiIgnore);
        keybd_event(VK_CONTROL, 0, KEYEVENTF_KEYUP, winapiIgnore);
    }

    private void SimulateTab()
    {
        keybd_event(VK_TAB, 0, 0, winapiIgnore);
        keybd_event(VK_TAB, 0, KEYEVENTF_KEYUP, winapiIgnore);
    }

    private void SimulateEnter()
    {
        keybd_event(VK_RETURN, 0, 0, winapiIgnore);
        keybd_event(VK_RETURN, 0, KEYEVENTF_KEYUP, winapiIgnore);
    }

    private bool ContainsCommands(string text)
    {
        // A cheap check only; ParseCommandSegments decides what actually counts as a command.
        return text.Contains("<|") && text.Contains("|>");
    }

    /// <summary>
    /// Segments are pasted and run strictly in order; a failed copy stops at once, leaving earlier
    /// segments pasted and the saved clipboard unrestored.
    /// </summary>
    private async Task<bool> PerformCommandBasedPaste(string text, Context context, Func<bool, Task<Context>> getContext)
    {
        // Parse text into segments and commands
        var segments = ParseCommandSegments(text);

        // Save clipboard if needed
        string? savedContents = null;
        if (AvoidClipboardHistory)
        {
            await UIThreadService.Instance.InvokeAsync(() =>
            {
                lock (_clipboardLock)
                {
                    try
                    {
                        savedContents = System.Windows.Forms.Clipboard.GetText();
                    }
                    catch (Exception e)
                    {
                        AquaLogger.Shared.Error($"Failed to get clipboard text: {e.Message}");
                    }
                }
            });
        }

        // Process segments: paste text and execute commands in order
        for (int i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];

            if (!string.IsNullOrEmpty(segment.Text))
            {
                if (!await CopyToClipboard(segment.Text))
                {
                    AquaLogger.Shared.Error($"PasteChangeApplier: Failed to copy segment {i + 1} to clipboard");
                    return false;
                }
                // Minimal wait for clipboard to be ready
                await Task.Delay(CLIPBOARD_READY_WAIT_MS);
                SimulateCtrlV();
                // Without this wait a following Tab or Enter could reach the window before the
                // paste lands.
                await Task.Delay(PASTE_OPERATION_WAIT_MS);
            }

            if (segment.Command != null)
            {
                await ExecuteCommand(segment.Command);
            }
        }

        // Final wait to ensure all operations complete
        await Task.Delay(FINAL_RESTORE_WAIT_MS);

        // Restore clipboard if needed
        if (AvoidClipboardHistory && savedContents != null)
        {
            await UIThreadService.Instance.InvokeAsync(() =>
            {
                lock (_clipboardLock)
                {
                    try
                    {
                        var dataObject = new System.Windows.Forms.DataObject();
                        dataObject.SetData(System.Windows.Forms.DataFormats.UnicodeText, true, savedContents);
                        dataObject.SetData("ExcludeClipboardContentFromMonitorProcessing", false, string.Empty);
                        System.Windows.Forms.Clipboard.SetDataObject(dataObject, true);
                    }
                    catch (Exception e)
                    {
                        AquaLogger.Shared.Error($"Failed to restore clipboard text: {e.Message}");
                    }
                }
            });
        }

        return true;
    }

    private async Task ExecuteCommand(CommandInfo command)
    {
        switch (command.Type)
        {
            case PasteCommand.Wait:
                // Milliseconds is always positive because ParseCommand rejects WAIT_0 and negative
                // values.
                await Task.Delay(command.Milliseconds);
                break;
            case PasteCommand.Tab:
                SimulateTab();
                // Wait after TAB to allow UI to update
                await Task.Delay(75);
                break;
            case PasteCommand.Enter:
                SimulateEnter();
                break;
        }
    }

    private class PasteSegment
    {
        public string Text { get; set; } = "";
        public CommandInfo? Command { get; set; }
    }

    private class CommandInfo
    {
        public PasteCommand Type { get; set; }
        public int Milliseconds { get; set; }
    }

    private enum PasteCommand
    {
        Wait,
        Tab,
        Enter
    }

    private List<PasteSegment> ParseCommandSegments(string text)
    {
        var segments = new List<PasteSegment>();
        // Only word characters count as a command body; unknown names such as <|FOO|> are dropped
        // along with their text, so "a<|FOO|>b" pastes as "ab".
        var regex = new Regex(@"<\|(\w+)\|>");
        var matches = regex.Matches(text);
        int lastIndex = 0;

        foreach (Match match in matches)
        {
            // Add text before this command
            if (match.Index > lastIndex)
            {
                var textBefore = text.Substring(lastIndex, match.Index - lastIndex);
                if (!string.IsNullOrEmpty(textBefore))
                {
                    segments.Add(new PasteSegment { Text = textBefore, Command = null });
                }
            }

            // Parse and add command
            var commandString = match.Groups[1].Value;
            var commandInfo = ParseCommand(commandString);
            if (commandInfo != null)
            {
                segments.Add(new PasteSegment { Text = "", Command = commandInfo });
            }

            // Moving past every match, even unparsed ones, is what removes unknown tags from the
            // pasted text.
            lastIndex = match.Index + match.Length;
        }

        // Add remaining text
        if (lastIndex < text.Length)
        {
            var remainingText = text.Substring(lastIndex);
            if (!string.IsNullOrEmpty(remainingText))
            {
                segments.Add(new PasteSegment { Text = remainingText, Command = null });
            }
        }

        return segments;
    }

    /// <summary>
    /// Names are case-insensitive. Returns null for unknown names and for WAIT values that are
    /// zero, negative or too large for an int.
    /// </summary>
    private CommandInfo? ParseCommand(string commandString)
    {
        var upperCommand = commandString.ToUpperInvariant();

        // Check for WAIT_* commands (WAIT_0, WAIT_100, WAIT_1000, etc.)
        if (upperCommand.StartsWith("WAIT_"))
        {
            var numberPart = upperCommand.Substring(5);
            // "WAIT_100" yields 100 ms; "WAIT_" alone or "WAIT_abc" yields null.
            if (int.TryParse(numberPart, out var milliseconds) && milliseconds > 0)
            {
                return new CommandInfo { Type = PasteCommand.Wait, Milliseconds = milliseconds };
            }
        }
        else
        {
            // Check for command (no parameters)
            switch (upperCommand)
            {
                case "TAB":
                    return new CommandInfo { Type = PasteCommand.Tab, Milliseconds = 0 };
                case "ENTER":
                    return new CommandInfo { Type = PasteCommand.Enter, Milliseconds = 0 };
            }
        }

        return null;
    }
    /// <summary>
    /// Detects if the current application is VS Code or a VS Code-like application (e.g., Cursor)
    /// based on bundle ID and app name.
    /// </summary>
    /// <param name="bundleId">The process name/bundle ID of the application</param>
    /// <param name="appName">The display name of the application</param>
    /// <returns>True if the app appears to be VS Code or a VS Code-like application</returns>
    private bool IsVSCodeLikeApp(string? bundleId, string? appName)
    {
        // Check process name/bundle ID
        if (!string.IsNullOrEmpty(bundleId) && VsCodeLikeProcessNames.Contains(bundleId))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(appName))
        {
            // The lists are already case-insensitive, so lower-casing only affects the Contains
            // check, which then needs lower-case list entries.
            var normalizedName = appName.ToLower().Trim();
            return VsCodeLikeWindowTitles.Any(title =>
                normalizedName.Equals(title, StringComparison.OrdinalIgnoreCase) ||
                normalizedName.Contains(title));
        }

        return false;
    }

    /// <summary>
    /// Detects if the current application is Slack based on bundle ID and app name.
    /// </summary>
    /// <param name="bundleId">The process name/bundle ID of the application</param>
    /// <param name="appName">The display name of the application</param>
    /// <returns>True if the app appears to be Slack</returns>
    private bool IsSlackApp(string? bundleId, string? appName)
    {
        // Check process name/bundle ID
        if (!string.IsNullOrEmpty(bundleId) && SlackProcessNames.Contains(bundleId))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(appName))
        {
            var normalizedName = appName.ToLower().Trim();
            return SlackWindowTitles.Any(title =>
                normalizedName.Equals(title, StringComparison.OrdinalIgnoreCase) ||
                normalizedName.Contains(title));
        }

        return false;
    }

    /// <summary>
    /// Checks if the text contains tagging syntax that should be stripped for non-VS Code/Slack apps.
    /// </summary>
    private bool ContainsTaggingSyntax(string text)
    {
        // Matches any <|...|> body without a pipe, which is broader than what ParseCommandSegments
        // treats as a command.
        return Regex.IsMatch(text, @"<\|[^|]+\|>");
    }

    /// <summary>
    /// Strips tagging syntax from text for non-VS Code/Slack apps.
    /// Replaces tab completion syntax (@Name<|TAB|>) with the plain Name text
    /// and removes wait commands (<|WAIT_NUMBER|>) entirely.
    /// </summary>
    private string StripTaggingSyntax(string text)
    {
        // First pass: handle tab completion syntax <|TAB|>
        var result = Regex.Replace(
            text,
            @"@([^\s<]+)<\|TAB\|>",
            "$1"
        );

        // Second pass: remove all wait commands (e.g., <|WAIT_100|>, <|WAIT_1000|>)
        result = Regex.Replace(
            result,
            @"<\|WAIT(_\d+)?\|>",
            ""
        );

        return result;
    }
}
