/*
 * Checks paste and copy against a WinForms text box shown at the screen's top left and focused by
 * moving the pointer over it. InitializeAsync builds the form on the UI thread and waits 300 ms.
 * It then subscribes to the global hook, which from then on logs each injected key down with its
 * time; DisposeAsync unsubscribes and disposes the form. Tests compare the box text, the clipboard
 * and the injected key order.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ZenviTro.Keyboard;

/// <summary>
/// Paste and copy into a text box window of this process, focused under the pointer; the hook shows
/// the injected keys in order.
/// </summary>
public sealed class PasteTests : IAsyncLifetime
{
    Form form = null!;
    TextBox box = null!;
    readonly List<(Keys Key, DateTime At)> injected = new();

    public async Task InitializeAsync()
    {
        await UIThreadService.Instance.InvokeAsync(() =>
        {
            form = new Form { StartPosition = FormStartPosition.Manual, Left = 0, Top = 0, Width = 300, Height = 200 };
            box = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsTab = true, AcceptsReturn = true };
            form.Controls.Add(box);
            form.Show();
            box.Focus();
        });
        // The point 150, 100 is the middle of the 300 by 200 form placed at 0, 0.
        Bridge.Keys("mousemove 150 100");
        await Task.Delay(300);
        UIThreadService.Instance.KeyboardHook.KeyDownOrUp += Record;
    }

    public async Task DisposeAsync()
    {
        UIThreadService.Instance.KeyboardHook.KeyDownOrUp -= Record;
        await UIThreadService.Instance.InvokeAsync(() => form.Dispose());
    }

    void Record(object? sender, GlobalKeyboardHookEventArgs e)
    {
        // Only injected key downs are kept, so the list reads as the keys the bridge pressed.
        if (e.IsInjected && !e.IsUp)
            lock (injected) injected.Add((e.KeyCode, DateTime.UtcNow));
    }

    Keys[] InjectedKeys()
    {
        lock (injected) return injected.Select(k => k.Key).ToArray();
    }

    List<DateTime> InjectedAt(Keys key)
    {
        lock (injected) return injected.Where(k => k.Key == key).Select(k => k.At).ToList();
    }

    async Task<string> Text()
    {
        string text = "";
        // The multiline box stores newlines as \r\n, and folding them to \n lets the expectations
        // use \n.
        await UIThreadService.Instance.InvokeAsync(() => text = box.Text.Replace("\r\n", "\n"));
        return text;
    }

    static async Task<IDataObject> Clipboard()
    {
        IDataObject data = null!;
        await UIThreadService.Instance.InvokeAsync(() => data = System.Windows.Forms.Clipboard.GetDataObject());
        return data;
    }

    static async Task<bool> Paste(Bridge bridge, string text)
    {
        bridge.Send("paste", text);
        var success = (bool)bridge.Next("pasteAck")["payload"]!["success"]!;
        // The pause gives the injected keys time to reach the box before the test reads it.
        await Task.Delay(300);
        return success;
    }

    /// <summary>A desktop whose focused field is in a VS Code window, where tags are kept.</summary>
    static void InVsCode() => Bridge.Desktop(new JsonObject
    {
        ["windows"] = new JsonArray(new JsonObject
        {
            ["name"] = "main.ts - Visual Studio Code",
            ["children"] = new JsonArray(new JsonObject { ["controlType"] = "Edit", ["value"] = "", ["focused"] = true }),
        }),
    });

    static readonly Keys[] CtrlV = [Keys.LControlKey, Keys.V];

    [Fact]
    public async Task PasteLandsInTheFocusedWindowAsInjectedKeysThatTriggerNoShortcut()
    {
        // KeyV is a shortcut here, yet the injected Ctrl+V starts no recording.
        await using var bridge = await Bridge.Start(Bridge.Config(config => config["shortcuts"] = new JsonArray("KeyV")));
        Assert.True(await Paste(bridge, "hello world"));
        Assert.Equal("hello world", await Text());
        Assert.Equal("hello world", (await Clipboard()).GetData(DataFormats.UnicodeText));
        Assert.Equal(CtrlV, InjectedKeys());
        bridge.None("pttStart");
    }

    [Fact]
    public async Task CommandsRunInOrderAndWaitPausesWhereTagsAreKept()
    {
        await using var bridge = await Bridge.Start();
        Assert.True(await Paste(bridge, "name<|TAB|>value<|ENTER|>"));
        Assert.Equal("name\tvalue\n", await Text());
        // Each text run is its own Ctrl+V and each command its own key, so the order is Ctrl+V,
        // Tab, Ctrl+V, Return.
        Assert.Equal([.. CtrlV, Keys.Tab, .. CtrlV, Keys.Return], InjectedKeys());

        InVsCode();
        // Cleared so the timing below counts only this paste's Control presses.
        lock (injected) injected.Clear();
        Assert.True(await Paste(bridge, "a<|WAIT_300|>b<|FOO|>c"));
        Assert.Equal("name\tvalue\nabc", await Text());
        var controls = InjectedAt(Keys.LControlKey);
        // The text runs a, b and c give three Ctrl+V, and FOO adds nothing to the text. Because of
        // WAIT_300, the first two presses are at least 300 ms apart.
        Assert.Equal(3, controls.Count);
        Assert.True(controls[1] - controls[0] >= TimeSpan.FromMilliseconds(300));
    }

    [Fact]
    public async Task TagsAreStrippedInPlainAppsAndKeptInEditors()
    {
        await using var bridge = await Bridge.Start();
        Assert.True(await Paste(bridge, "@main.ts<|TAB|> done"));
        // In a plain app the @ and the TAB tag are removed, and no Tab is pressed.
        Assert.Equal("main.ts done", await Text());
        Assert.DoesNotContain(Keys.Tab, InjectedKeys());

        InVsCode();
        Assert.True(await Paste(bridge, "@main.ts<|TAB|> done"));
        // In VS Code the @ stays and the Tab is pressed, so the text is appended after the first
        // paste.
        Assert.Equal("main.ts done@main.ts\t done", await Text());
        Assert.Contains(Keys.Tab, InjectedKeys());
    }

    [Fact]
    public async Task AvoidingClipboardHistoryRestoresTheClipboardMarkedForMonitors()
    {
        await using var bridge = await Bridge.Start(Bridge.Config(config => config["avoidClipboardHistory"] = true));
        await UIThreadService.Instance.InvokeAsync(() => System.Windows.Forms.Clipboard.SetText("before"));
        Assert.True(await Paste(bridge, "new text"));
        Assert.Equal("new text", await Text());
        var clipboard = await Clipboard();
        // With avoidClipboardHistory, the earlier text is back on the clipboard and carries the
        // exclusion format.
        Assert.Equal("before", clipboard.GetData(DataFormats.UnicodeText));
        Assert.Contains("ExcludeClipboardContentFromMonitorProcessing", clipboard.GetFormats());
    }

    [Fact]
    public async Task CopyOnlySetsTheClipboard()
    {
        await using var bridge = await Bridge.Start();
        bridge.Send("copy", "some text");
        // The text is read through xclip from the X clipboard, no keys are injected, and the box
        // stays empty.
        Bridge.Eventually(() => Bridge.Run("xclip", "-o -selection clipboard") == "some text");
        Assert.Empty(InjectedKeys());
        Assert.Equal("", await Text());
    }

    [Fact]
    public async Task EmptyPasteFailsAndTheBridgeGoesOn()
    {
        await using var bridge = await Bridge.Start();
        // An empty paste is acked as failed, and the heartbeat ack shows that the bridge still
        // answers.
        Assert.False(await Paste(bridge, ""));
        bridge.Send("heartbeat", new JsonObject { ["timestamp"] = "2", ["sessionId"] = "on" });
        bridge.Next("heartbeatAck");
    }

    [Fact]
    public async Task CommandNamesIgnoreCaseAndBadWaitsAreDropped()
    {
        await using var bridge = await Bridge.Start();
        InVsCode();
        Assert.True(await Paste(bridge, "a<|wait_0|>b<|WAIT_-5|>c<|Wait_99999999999|>d<|tab|>e"));
        // Both wait_0 and the overlong wait are removed, while the negative wait stays as literal
        // text. The pasteAck arriving within Next's 5 s shows that no long wait ran.
        Assert.Equal("ab<|WAIT_-5|>cd\te", await Text());
    }
}
