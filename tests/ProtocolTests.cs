/*
 * Runs the program as a separate Mono process and checks its start-up output, its answers to
 * messages sent over the named pipe, and the PTT events that simulated keys cause. StartProgram
 * launches the process, collects output lines up to the ready marker and, in terminal mode, also
 * reads past Mono's terminal set-up so that Ctrl+C typed afterwards reaches the program. Most
 * tests instead get a connected client from Bridge.Start and then pair each sent message or key
 * with the message expected back, or with None where nothing must come.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

/// <summary>Start-up and the main app's messages, over the real pipe.</summary>
public class ProtocolTests
{
    static Process StartProgram(string arguments, out List<string> startLines, bool inTerminal = false)
    {
        // As a main app starts it: Ctrl+C (SIGINT) ends it even when this process runs with SIGINT
        // ignored, as a background job of a non-interactive shell does. Mono raises Ctrl+C as
        // CancelKeyPress, as Windows does, only in a terminal, which script gives it; its shell
        // execs Mono, so no shell is left in the terminal for Ctrl+C to end.
        var command = "mono Program.exe " + arguments;
        // env resets SIGINT to its default before running the command; in terminal mode, script
        // -qec runs it quietly in a pseudo-terminal, returns the child's exit code and writes its
        // typescript to /dev/null. Standard input is redirected only then, so a test can type into
        // that terminal.
        var program = Process.Start(new ProcessStartInfo("env", "--default-signal=INT " + (inTerminal ? $"TERM=xterm script -qec \"exec {command}\" /dev/null" : command))
        {
            UseShellExecute = false,
            RedirectStandardInput = inTerminal,
            RedirectStandardOutput = true,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
        })!;
        startLines = new List<string>();
        string? line;
        // Stops at the ready marker or at end of output; the marker is kept as the last line so a
        // test can assert it, while a null line means the stream ended first and the marker is
        // absent.
        while ((line = program.StandardOutput.ReadLine()) != null && line != "<||READY||>")
            startLines.Add(line);
        if (line != null)
            startLines.Add(line);
        // Mono sets the terminal up, ending with a cleared screen, as the bridge begins to wait
        // for Ctrl+C.
        var text = "";
        int next;
        // Reads one character at a time until the text ends with the clear-screen escape ESC[2J,
        // or until Read returns -1 at end of output; outside terminal mode nothing is read here.
        while (inTerminal && !text.EndsWith("\x1b[2J") && (next = program.StandardOutput.Read()) >= 0)
            text += (char)next;
        // The rest of the output is drained in the background and the task is discarded, so the
        // child never blocks writing to a full output pipe.
        _ = program.StandardOutput.ReadToEndAsync();
        return program;
    }

    [Fact]
    public void StartPrintsReadyAndCtrlCEndsIt()
    {
        using var program = StartProgram("", out var lines, inTerminal: true);
        Assert.Equal("Program starting...", lines.First());
        Assert.Contains("Bridge started successfully.", lines);
        Assert.Equal("<||READY||>", lines.Last());
        // A log line names the method that logged it.
        Assert.Contains(lines, line => line.Contains("NamedPipeTransport.Initialize") && line.EndsWith("Creating Named Pipe Server with name: aqua-bridge-pipe"));
        // 0x03 is the Ctrl+C character; the pseudo-terminal turns it into SIGINT for the program.
        program.StandardInput.Write("\x03");
        program.StandardInput.Flush();
        // It shuts down and ends by itself, not killed by Ctrl+C.
        Assert.True(program.WaitForExit(10000));
        Assert.Equal(0, program.ExitCode);
    }

    [Fact]
    public async Task DevAppliesTheDevConfigSoTheKeyboardStartsPtt()
    {
        using var program = StartProgram("--dev", out _);
        try
        {
            await using var client = new Bridge();
            client.Connect();
            // Dev mode counts as bootstrapped once its config is set up; until then a start is
            // refused. A heartbeat's ack follows the answer to the request before it.
            Bridge.Eventually(() =>
            {
                client.Send("pttStartRequest");
                client.Send("heartbeat", new JsonObject { ["timestamp"] = "1", ["sessionId"] = "dev" });
                client.Next("heartbeatAck");
                return client.TryNext("pttStart", 0) != null;
            });
            // Ends the start made by request, so the key press below has to start PTT on its own.
            client.Send("pttCancelRequest");
            client.Next("pttCancel");
            Bridge.Keys("keydown Control_R");
            client.Next("pttStart");
            Bridge.Keys("keyup Control_R");
        }
        finally
        {
            // Nothing ends this process the way Ctrl+C does above, so it is killed even when an
            // assertion fails.
            program.Kill();
        }
    }

    [Fact]
    public async Task BootstrapAppliesTheConfigAndAcksItsSessionOnlyWhenComplete()
    {
        await using var bridge = await Bridge.Start(bootstrap: false);
        // A config lacking one field is rejected as a null payload, so no ack comes and the bridge
        // stays unbootstrapped.
        var incomplete = Bridge.Config(config => config.Remove("cancelShortcut"));
        bridge.Send("bootstrap", new JsonObject { ["timestamp"] = "1", ["sessionId"] = "s0", ["version"] = "1", ["config"] = incomplete });
        bridge.None("bootstrapAck");
        Assert.Contains("Received bootstrap message with null payload", bridge.Printed);

        Assert.Equal("abc", (string?)bridge.Bootstrap(Bridge.DefaultConfig, "abc")["payload"]!["sessionId"]);
        Bridge.Keys("keydown Control_R");
        bridge.Next("pttStart");
        Bridge.Keys("keyup Control_R");
    }

    [Fact]
    public async Task HeartbeatIsAckedWithItsSessionId()
    {
        await using var bridge = await Bridge.Start();
        bridge.Send("heartbeat", new JsonObject { ["timestamp"] = "2", ["sessionId"] = "hb" });
        Assert.Equal("hb", (string?)bridge.Next("heartbeatAck")["payload"]!["sessionId"]);
    }

    [Fact]
    public async Task ConfigurationChangeIsAppliedUnlessAFieldIsMissing()
    {
        await using var bridge = await Bridge.Start();
        bridge.Send("configurationChange", Bridge.Config(config => config["shortcuts"] = new JsonArray("F8")));
        // 0x77 is the Windows virtual-key code for F8.
        bridge.WaitForShortcut(0x77);
        Bridge.Keys("keydown Control_R keyup Control_R");
        bridge.None("pttStart");
        Bridge.Keys("keydown F8");
        bridge.Next("pttStart");
        Bridge.Keys("keyup F8");
        bridge.Next("pttStop");

        var incomplete = Bridge.Config(config => config.Remove("lockShortcuts"));
        incomplete["shortcuts"] = new JsonArray("F9");
        bridge.Send("configurationChange", incomplete);
        // A rejected change sends nothing back, so a fixed pause lets it be processed before the
        // keys are pressed.
        Thread.Sleep(700);
        Bridge.Keys("keydown F9 keyup F9");
        bridge.None("pttStart");
        Bridge.Keys("keydown F8");
        bridge.Next("pttStart");
        Bridge.Keys("keyup F8");
    }

    [Fact]
    public async Task PttRequestsAreRefusedBeforeBootstrapAndAnsweredAfter()
    {
        await using var bridge = await Bridge.Start(bootstrap: false);
        bridge.Send("pttStartRequest");
        // Before bootstrap the answer is an error whose payload is a plain string, not an object.
        Assert.Equal("System bridge not bootstrapped or broker not initialized", (string?)bridge.Next("error")["payload"]);
        bridge.Bootstrap(Bridge.DefaultConfig);

        bridge.Send("pttStartRequest");
        bridge.Next("pttStart");
        bridge.Next("contextUpdate");
        bridge.Send("pttLockRequest");
        bridge.Next("pttLock");
        bridge.Send("pttStopRequest");
        // Stopping from the locked state is a soft stop, so hardStop is false.
        Assert.False((bool)bridge.Next("pttStop")["payload"]!["hardStop"]!);
        bridge.Send("pttStartRequest");
        bridge.Next("pttStart");
        bridge.Send("pttCancelRequest");
        bridge.Next("pttCancel");
        // One transition for each request above, in order: start, lock, stop from lock, start
        // again from Released, cancel.
        foreach (var change in new[] { "Inactive -> Active", "Active -> Locked", "Locked -> Released", "Released -> Active", "Active -> Inactive" })
            Assert.Contains("PTT STATE CHANGE: " + change, bridge.Printed);
    }

    [Fact]
    public async Task StateSyncSetsTheStateTheKeyboardRulesSee()
    {
        await using var bridge = await Bridge.Start();
        // In the finalizing state, pressing the shortcut gives a hard stop, and releasing it
        // starts nothing.
        bridge.Send("stateSync", new JsonObject { ["pttState"] = "finalizing" });
        Bridge.Eventually(() => bridge.Coordinator!.PTTState == PTTState.Finalizing);
        Bridge.Keys("keydown Control_R");
        Assert.True((bool)bridge.Next("pttStop")["payload"]!["hardStop"]!);
        Bridge.Keys("keyup Control_R");
        bridge.None("pttStart");
    }

    [Fact]
    public async Task UndecodableMessagesAreLoggedAndReadingGoesOn()
    {
        await using var bridge = await Bridge.Start();
        // Three bad messages in turn: a frame that is not JSON, an unknown type and a payload of
        // the wrong shape; none is acked, and the valid heartbeat after them still is.
        bridge.SendRaw("not json<||EOM||>");
        bridge.Send("noSuchType");
        bridge.Send("heartbeat", "a string, not a HeartbeatPayload");
        bridge.None("heartbeatAck");
        bridge.Send("heartbeat", new JsonObject { ["timestamp"] = "2", ["sessionId"] = "after" });
        Assert.Equal("after", (string?)bridge.Next("heartbeatAck")["payload"]!["sessionId"]);
        Assert.Contains("Unable to decode message: not json", bridge.Printed);
        Assert.Contains("Unable to decode message: {\"type\":\"noSuchType\"", bridge.Printed);
    }

    [Fact]
    public async Task FramingSplitsOneWriteAndJoinsSplitWrites()
    {
        await using var bridge = await Bridge.Start();
        // Builds one framed heartbeat, ending in the <||EOM||> terminator, for the given session
        // id.
        string Heartbeat(string session) => $"{{\"type\":\"heartbeat\",\"payload\":{{\"timestamp\":\"1\",\"sessionId\":\"{session}\"}}}}<||EOM||>";
        bridge.SendRaw(Heartbeat("one") + Heartbeat("two"));
        var split = Heartbeat("three");
        // Cutting at 30 characters lands inside the JSON, and the pause lets that half arrive on
        // its own before the rest.
        bridge.SendRaw(split.Substring(0, 30));
        Thread.Sleep(300);
        bridge.SendRaw(split.Substring(30));
        var sessions = Enumerable.Range(0, 3).Select(_ => (string?)bridge.Next("heartbeatAck")["payload"]!["sessionId"]).ToList();
        // The acks are sorted before comparing, so any arrival order passes.
        Assert.Equal(new[] { "one", "three", "two" }, sessions.OrderBy(s => s));
    }

    [Fact]
    public async Task ClientCanReconnectAfterLeaving()
    {
        await using var bridge = await Bridge.Start();
        // The heartbeat is sent on the new connection, so its ack shows that the program serves a
        // client that connects again.
        bridge.Reconnect();
        bridge.Send("heartbeat", new JsonObject { ["timestamp"] = "2", ["sessionId"] = "again" });
        Assert.Equal("again", (string?)bridge.Next("heartbeatAck")["payload"]!["sessionId"]);
    }
}
