using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The main app's side: a client on the bridge's real pipe, optionally with a Coordinator started
/// in this process as Program starts it. Also runs xdotool and writes desktop files.
/// </summary>
public sealed class Bridge : IAsyncDisposable
{
    public static readonly JsonObject DefaultConfig = new()
    {
        ["shortcuts"] = new JsonArray("ControlRight"),
        ["lockShortcuts"] = new JsonArray("ControlRight+Space"),
        ["cancelShortcut"] = "Escape",
        ["pasteLastShortcut"] = "Control+Shift+ArrowRight",
    };
    const string Delimiter = "<||EOM||>";
    static readonly StringBuilder output = new();
    /// <summary>Writes with a lock on itself, so reading the output takes the same lock.</summary>
    static readonly TextWriter writer = TextWriter.Synchronized(new StringWriter(output));

    static Bridge()
    {
        Console.SetOut(writer);
    }

    /// <summary>What the bridge printed and logged to the console so far.</summary>
    public static string Output { get { lock (writer) return output.ToString(); } }

    public Coordinator? Coordinator { get; private set; }
    readonly int outputStart = Output.Length;
    /// <summary>What was printed since this bridge started.</summary>
    public string Printed => Output.Substring(outputStart);
    NamedPipeClientStream client = NewClient();
    readonly List<JsonNode> received = new();

    /// <summary>Starts a Coordinator, connects, and bootstraps it with the config unless null.</summary>
    public static async Task<Bridge> Start(JsonObject? config = null, bool bootstrap = true)
    {
        Environment.SetEnvironmentVariable("DESKTOP_JSON", null);
        var bridge = new Bridge { Coordinator = new Coordinator() };
        await bridge.Coordinator.Initialize();
        bridge.Connect();
        if (bootstrap)
            bridge.Bootstrap(config ?? DefaultConfig);
        return bridge;
    }

    public JsonNode Bootstrap(JsonObject config, string sessionId = "s1")
    {
        Send("bootstrap", new JsonObject { ["timestamp"] = "1", ["sessionId"] = sessionId, ["version"] = "1", ["config"] = config.DeepClone() });
        var ack = Next("bootstrapAck");
        // The Coordinator counts as bootstrapped only once the ack has gone out.
        if (Coordinator != null)
            Eventually(() => (bool)typeof(Coordinator).GetField("isBootstrapped", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Coordinator));
        return ack;
    }

    /// <summary>The Coordinator's own KeyboardManager.</summary>
    public KeyboardManager Keyboard => (KeyboardManager)typeof(Coordinator).GetField("keyboardManager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Coordinator);

    /// <summary>Waits until the bridge's keyboard has a shortcut with the key and listens again.</summary>
    public void WaitForShortcut(uint key)
    {
        var hotkeys = typeof(KeyboardManager).GetField("hotkeys", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Eventually(() => ((List<Hotkey>)hotkeys.GetValue(Keyboard)).Any(hotkey => hotkey.AllKeyCodes.Contains(key)));
        // The shortcuts are set up and listened for in one call on the UI thread.
        UIThreadService.Instance.InvokeAsync(() => { }).Wait();
    }

    /// <summary>A copy of the default config with the given fields changed.</summary>
    public static JsonObject Config(Action<JsonObject> change)
    {
        var config = (JsonObject)DefaultConfig.DeepClone();
        change(config);
        return config;
    }

    static bool Try(Func<bool> condition)
    {
        try { return condition(); }
        catch (Exception) { return false; }
    }

    /// <summary>Waits until the condition holds, or fails after the timeout; a throw counts as not yet.</summary>
    public static void Eventually(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!Try(condition))
        {
            if (DateTime.UtcNow > deadline)
                throw new Xunit.Sdk.XunitException($"condition not met within {timeoutMs} ms\n{Output}");
            Thread.Sleep(50);
        }
    }

    static NamedPipeClientStream NewClient() => new(".", "aqua-bridge-pipe", PipeDirection.InOut, PipeOptions.Asynchronous);

    /// <summary>Leaves the pipe, as a restarted main app does, and connects again.</summary>
    public void Reconnect()
    {
        int Waiting() => Printed.Split(new[] { "Waiting for client connection" }, StringSplitOptions.None).Length;
        var waiting = Waiting();
        client.Dispose();
        // The bridge takes the next client once it waits again, on a new server.
        Eventually(() => Waiting() > waiting);
        client = NewClient();
        Connect();
    }

    public void Connect()
    {
        client.Connect(10000);
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    void ReadLoop()
    {
        var buffer = new byte[4096];
        var text = "";
        int count;
        while ((count = SafeRead(buffer)) > 0)
        {
            text += Encoding.UTF8.GetString(buffer, 0, count);
            int index;
            while ((index = text.IndexOf(Delimiter)) >= 0)
            {
                lock (received)
                {
                    received.Add(JsonNode.Parse(text.Substring(0, index))!);
                    Monitor.PulseAll(received);
                }
                text = text.Substring(index + Delimiter.Length);
            }
        }
    }

    int SafeRead(byte[] buffer)
    {
        try { return client.Read(buffer, 0, buffer.Length); }
        catch (Exception) { return 0; }
    }

    public void SendRaw(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        client.Write(bytes, 0, bytes.Length);
        client.Flush();
    }

    public void Send(string type, JsonNode? payload = null)
    {
        SendRaw(new JsonObject { ["type"] = type, ["payload"] = payload }.ToJsonString() + Delimiter);
    }

    /// <summary>Takes the first message of the type that arrives, or fails after the timeout.</summary>
    public JsonNode Next(string type, int timeoutMs = 5000)
    {
        return TryNext(type, timeoutMs) ?? throw new Xunit.Sdk.XunitException($"no {type} within {timeoutMs} ms; got: {string.Join(", ", received)}\n{Output}");
    }

    public JsonNode? TryNext(string type, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (received)
        {
            while (true)
            {
                var message = received.FirstOrDefault(m => (string?)m["type"] == type);
                if (message != null)
                {
                    received.Remove(message);
                    return message;
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(received, left))
                    return null;
            }
        }
    }

    public void None(string type, int timeoutMs = 800)
    {
        Assert.Null(TryNext(type, timeoutMs));
    }

    /// <summary>Runs xdotool on the X display, e.g. "keydown Control_R".</summary>
    public static void Keys(string arguments)
    {
        Run("xdotool", arguments);
    }

    public static string Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    /// <summary>Writes a desktop file and points DESKTOP_JSON at it.</summary>
    public static string Desktop(JsonNode desktop)
    {
        var path = Path.Combine(Path.GetTempPath(), "bridge-desktop.json");
        // Moved over the last one in one step, so the bridge never reads it half written.
        File.WriteAllText(path + ".new", desktop.ToJsonString());
        if (File.Exists(path))
            File.Replace(path + ".new", path, null);
        else
            File.Move(path + ".new", path);
        Environment.SetEnvironmentVariable("DESKTOP_JSON", path);
        return path;
    }

    public async ValueTask DisposeAsync()
    {
        client.Dispose();
        if (Coordinator != null)
            await Coordinator.DisposeAsync();
        Environment.SetEnvironmentVariable("DESKTOP_JSON", null);
    }
}
