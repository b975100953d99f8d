/*
 * Checks the context the bridge gathers about the focused window, built from small desktop trees
 * written as JSON. Window, Element and Field build those trees, and App starts a real process
 * under a chosen name so a window's processId resolves to it; Dispose kills those processes. Most
 * tests write the file, send pttStartRequest, read the contextUpdate that follows and then cancel.
 * The others call ContextGatherer or EditorFileCollector directly.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using FlaUI.UIA3;

/// <summary>The contextUpdate that follows pttStart, on small desktop files.</summary>
public sealed class ContextTests : IDisposable
{
    readonly List<Process> apps = new();

    /// <summary>Starts a process with the given name, so the desktop file can name a real one.</summary>
    int App(string name)
    {
        // A copy of /bin/sleep renamed to the app name and run for 120 s gives a live process with
        // the name the test wants.
        var path = Path.Combine(Path.GetTempPath(), "bridge-apps", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!File.Exists(path))
            File.Copy("/bin/sleep", path);
        Bridge.Run("chmod", $"+x {path}");
        var app = Process.Start(path, "120")!;
        apps.Add(app);
        return app.Id;
    }

    public void Dispose() => apps.ForEach(app => app.Kill());

    static JsonObject Window(int processId, string name, params JsonNode[] children) =>
        new() { ["name"] = name, ["processId"] = processId, ["children"] = new JsonArray(children) };

    static JsonObject Element(string controlType, string name, params JsonNode[] children) =>
        new() { ["controlType"] = controlType, ["name"] = name, ["children"] = new JsonArray(children) };

    static JsonObject Field(string value, int start, int end) =>
        new() { ["controlType"] = "Edit", ["name"] = "Message", ["value"] = value, ["selection"] = new JsonArray(start, end), ["focused"] = true };

    static JsonObject Desktop(params JsonNode[] windows) => new() { ["windows"] = new JsonArray(windows) };

    static JsonNode NextContext(Bridge bridge)
    {
        bridge.Send("pttStartRequest");
        var context = bridge.Next("contextUpdate")["payload"]!;
        // Cancelling right after reading the context leaves the bridge with no recording when it
        // is disposed.
        bridge.Send("pttCancelRequest");
        bridge.Next("pttCancel");
        return context;
    }

    static async Task<JsonNode> ContextOf(JsonObject desktop)
    {
        await using var bridge = await Bridge.Start();
        // The file is written after Start, because Start clears DESKTOP_JSON.
        Bridge.Desktop(desktop);
        return NextContext(bridge);
    }

    [Fact]
    public async Task FocusedEditGivesAppWindowTextAndSelection()
    {
        var context = await ContextOf(Desktop(Window(App("notepad"), "notes.txt - Notepad", Field("hello world", 6, 11))));
        Assert.Equal("notes.txt - Notepad", (string?)context["activeApplication"]);
        // The bundle id is the process name from App with .exe added, and the description joins
        // the control type and the name.
        Assert.Equal("notepad.exe", (string?)context["activeApplicationBundleId"]);
        Assert.Equal("hello world", (string?)context["textFieldContent"]);
        Assert.Equal(6, (int)context["selectionStart"]!);
        Assert.Equal(11, (int)context["selectionEnd"]!);
        Assert.True((bool)context["canPaste"]!);
        Assert.Equal("Edit: Message", (string?)context["focusedElementDescription"]);
    }

    [Fact]
    public async Task ValuePatternAloneGivesTheValueAndReadOnlyCannotPaste()
    {
        var field = new JsonObject { ["controlType"] = "Edit", ["value"] = "fixed", ["readOnly"] = true, ["focused"] = true };
        using var gatherer = new ContextGatherer();
        Bridge.Desktop(Desktop(Window(App("notepad"), "Viewer", field)));
        var context = await gatherer.GetContext(false);
        Assert.Equal("fixed", context.TextFieldContent);
        // With no selection on the field, the start comes out as 0, and readOnly alone makes
        // CanPaste false.
        Assert.Equal(0, context.SelectionStart);
        Assert.False(context.CanPaste);
    }

    [Fact]
    public async Task EditorTabsAndFilesBecomeAxTexts()
    {
        var context = await ContextOf(Desktop(Window(App("code"), "main.ts - project - Visual Studio Code",
            Element("Tab", "", Element("TabItem", "main.ts"), Element("TabItem", "README.md"), Element("TabItem", "Close All")),
            Element("Tree", "Files Explorer", Element("TreeItem", "src"), Element("TreeItem", "package.json")),
            Element("Text", "OUTLINE"),
            Field("let a", 0, 0))));
        // Tab items and tree items are gathered, while the Close All tab and the OUTLINE text are
        // not. The result is in ordinal order, so README.md, with its capital R, comes before
        // main.ts.
        Assert.Equal(new[] { "README.md", "main.ts", "package.json", "src" }, context["axTexts"]!.AsArray().Select(t => (string?)t));
    }

    [Fact]
    public void EditorFileCollectorLimits()
    {
        // Wraps the leaf in depth Custom elements, to probe how deep the collector looks.
        JsonObject Chain(int depth, JsonObject leaf) => depth == 0 ? leaf : Element("Custom", "", Chain(depth - 1, leaf));
        var tooMany = Enumerable.Range(0, 150).Select(i => (JsonNode)Element("Text", $"crowded{i}")).ToArray();
        var enough = Enumerable.Range(0, 149).Select(i => (JsonNode)Element("Text", $"listed{i}")).ToArray();
        // A TabItem under five wrappers is found and one under six is not. A container with 150
        // Text children is skipped while one with 149 is read, and the Split Editor and Terminal
        // tabs are left out.
        Bridge.Desktop(Desktop(Window(App("code"), "Visual Studio Code",
            Chain(5, Element("TabItem", "shallow.ts")), Chain(6, Element("TabItem", "deep.ts")),
            Element("Custom", "", tooMany), Element("Custom", "", enough),
            Element("TabItem", "Split Editor"), Element("TabItem", "Terminal"), Field("", 0, 0))));
        // The focused field written above is the focused element, and its parent window is what
        // the collector walks.
        var window = new UIA3Automation().FocusedElement()!.GetParentWindow();
        var texts = new EditorFileCollector().CollectOpenFileNamesIfSupported("Visual Studio Code", "code.exe", window)!.AxTexts;
        Assert.Contains("shallow.ts", texts);
        Assert.DoesNotContain("deep.ts", texts);
        Assert.DoesNotContain("crowded0", texts);
        Assert.Contains("listed148", texts);
        Assert.DoesNotContain("Split Editor", texts);
        Assert.DoesNotContain("Terminal", texts);
        // The same window under a non-editor app name gives null.
        Assert.Null(new EditorFileCollector().CollectOpenFileNamesIfSupported("Notepad", "notepad.exe", window));
    }

    static JsonObject DirectMessage(string name) => Element("TreeItem", "", Element("Button", "", Element("Text", name)));

    [Fact]
    public async Task SlackSidebarGivesDirectMessageNames()
    {
        var context = await ContextOf(Desktop(Window(App("slack"), "Slack",
            Element("Document", "",
                Element("Tree", "Channels and direct messages",
                    DirectMessage("Alice Smith"), DirectMessage("bob"), DirectMessage("Channels"), DirectMessage("#general"),
                    DirectMessage("10:30 AM"), Element("TreeItem", "", Element("Button", "", Element("Group", "", Element("Text", "too deep"))))),
                Element("Text", "thanks @carol"),
                Field("", 0, 0)))));
        // Sidebar names in the TreeItem, Button, Text shape are kept, while Channels, #general,
        // the time and the Text one Group deeper are not. The name carol comes from the @ mention
        // in a Text outside the tree.
        Assert.Equal(new[] { "Alice Smith", "bob", "carol" }, context["slackUsers"]!.AsArray().Select(t => (string?)t));
    }

    [Fact]
    public async Task NotionPlaceholderIsReplacedAndGeminiPromptCleared()
    {
        var notion = await ContextOf(Desktop(Window(App("notion"), "Groceries", Field("Shopping listHeading 1 rest", 22, 22))));
        // The Heading 1 placeholder, 9 characters ending at the caret, becomes ". ", so the caret
        // moves from 22 to 22 - 9 + 2 = 15.
        Assert.Equal("Shopping list.  rest", (string?)notion["textFieldContent"]);
        Assert.Equal(15, (int)notion["selectionStart"]!);
        Assert.Equal(15, (int)notion["selectionEnd"]!);

        var addressBar = new JsonObject { ["controlType"] = "Edit", ["name"] = "Address and search bar", ["value"] = "https://gemini.google.com/app" };
        var gemini = await ContextOf(Desktop(Window(App("chrome"), "Gemini - Google Chrome", addressBar, Field("Enter a prompt for Gemini", 3, 3))));
        // For a browser, the address bar URL stands in as the active application. The Gemini
        // placeholder text is cleared, and the caret is reset from 3 to 0.
        Assert.Equal("https://gemini.google.com/app", (string?)gemini["activeApplication"]);
        Assert.Equal("", (string?)gemini["textFieldContent"]);
        Assert.Equal(0, (int)gemini["selectionStart"]!);
    }

    [Fact]
    public async Task BrowserUrlIsCachedUntilTheNextRecording()
    {
        JsonObject Browser(int processId, string url) => Desktop(Window(processId, "Example - Google Chrome",
            Element("ToolBar", "", new JsonObject { ["controlType"] = "Edit", ["name"] = "Address and search bar", ["value"] = url }),
            Field("", 0, 0)));
        var chrome = App("chrome");
        await using var bridge = await Bridge.Start();
        Bridge.Desktop(Browser(chrome, "https://example.com/a"));
        Assert.Equal("https://example.com/a", (string?)NextContext(bridge)["activeApplication"]);
        using var gatherer = new ContextGatherer();
        // A separate gatherer sees the URL that was read when the recording started.
        Assert.Equal("https://example.com/a", (await gatherer.GetContext(false)).ActiveApplication);

        Bridge.Desktop(Browser(chrome, "https://example.com/b"));
        // After the page changes, GetContext still returns the cached URL, and only the next
        // pttStart reads b.
        Assert.Equal("https://example.com/a", (await gatherer.GetContext(false)).ActiveApplication);
        Assert.Equal("https://example.com/b", (string?)NextContext(bridge)["activeApplication"]);
    }

    [Fact]
    public async Task NothingFocusedOrAGoneProcessStillGivesAContext()
    {
        var nothing = await ContextOf(Desktop(Window(App("notepad"), "Idle")));
        // A window with no focused element still yields a context, with no active application.
        Assert.Null((string?)nothing["activeApplication"]);

        // The process id is not one that App started. The bundle id comes out null, while the
        // window name, text and selection still come through.
        var gone = await ContextOf(Desktop(Window(999999, "Orphan", Field("left over", 0, 4))));
        Assert.Equal("Orphan", (string?)gone["activeApplication"]);
        Assert.Null((string?)gone["activeApplicationBundleId"]);
        Assert.Equal("left over", (string?)gone["textFieldContent"]);
        Assert.Equal(4, (int)gone["selectionEnd"]!);
    }
}
