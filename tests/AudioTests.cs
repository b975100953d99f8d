/*
 * Checks that the bridge mutes and restores other processes' audio sessions listed in a desktop
 * file. ThreeSessions writes the file, and Mutes reads its mute flags back in the listed order.
 * MutedBridge starts a bridge, asks it to mute and waits for the flags to change, so each test
 * starts from that muted state. Unmute, stop and cancel are then checked to restore only what the
 * bridge itself muted.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

/// <summary>Background audio, with the sessions of the desktop file.</summary>
public class AudioTests
{
    /// <summary>
    /// Listed as the fourth session so the expected flags show that the bridge leaves its own
    /// process unmuted.
    /// </summary>
    static readonly int ownProcess = Process.GetCurrentProcess().Id;

    /// <summary>Three other apps' sessions, the second already muted, and this process's own.</summary>
    static string ThreeSessions() => Bridge.Desktop(new JsonObject
    {
        ["windows"] = new JsonArray(),
        ["audioSessions"] = new JsonArray(
            new JsonObject { ["processId"] = 101, ["mute"] = false },
            new JsonObject { ["processId"] = 102, ["mute"] = true },
            new JsonObject { ["processId"] = 103, ["mute"] = false },
            new JsonObject { ["processId"] = ownProcess, ["mute"] = false }),
    });

    static bool[] Mutes(string path) =>
        JsonNode.Parse(File.ReadAllText(path))!["audioSessions"]!.AsArray().Select(s => (bool)s!["mute"]!).ToArray();

    static async Task<(Bridge, string)> MutedBridge()
    {
        var bridge = await Bridge.Start();
        var path = ThreeSessions();
        bridge.Send("muteBackgroundAudio");
        // Sessions 101 and 103 flip to muted, 102 was already muted, and the own process stays
        // unmuted, giving true, true, true, false.
        Bridge.Eventually(() => Mutes(path).SequenceEqual(new[] { true, true, true, false }));
        return (bridge, path);
    }

    [Fact]
    public async Task MuteMutesOtherAppsSessions()
    {
        var (bridge, _) = await MutedBridge();
        await bridge.DisposeAsync();
    }

    [Fact]
    public async Task UnmuteRestoresOnlyTheSessionsItMuted()
    {
        var (bridge, path) = await MutedBridge();
        await using var _ = bridge;
        bridge.Send("unmuteBackgroundAudio");
        // Session 102 stays muted because it was muted before the bridge touched it.
        Bridge.Eventually(() => Mutes(path).SequenceEqual(new[] { false, true, false, false }));
    }

    [Fact]
    public async Task StopAndCancelUnmuteAndStillGoOut()
    {
        var (bridge, path) = await MutedBridge();
        await using var _ = bridge;
        bridge.Send("pttStartRequest");
        bridge.Next("pttStart");
        bridge.Send("pttStopRequest");
        bridge.Next("pttStop");
        // Ending the recording with pttStop restores the same flags within 2 s.
        Bridge.Eventually(() => Mutes(path).SequenceEqual(new[] { false, true, false, false }), 2000);

        bridge.Send("muteBackgroundAudio");
        // Only the first flag is awaited, which is enough to show that the second mute took effect
        // before the cancel.
        Bridge.Eventually(() => Mutes(path)[0]);
        bridge.Send("pttCancelRequest");
        bridge.Next("pttCancel");
        Bridge.Eventually(() => Mutes(path).SequenceEqual(new[] { false, true, false, false }), 2000);
    }

    [Fact]
    public async Task WithoutSessionsOrFileMutingIsLoggedAndPttGoesOn()
    {
        await using var bridge = await Bridge.Start();
        bridge.Send("muteBackgroundAudio");
        // Start clears DESKTOP_JSON, so there is no file to read and the mute fails with a logged
        // message.
        Bridge.Eventually(() => bridge.Printed.Contains("Failed to mute background audio"));
        // A desktop file with no audioSessions key counts as zero sessions rather than as a
        // failure.
        Bridge.Desktop(new JsonObject { ["windows"] = new JsonArray() });
        bridge.Send("muteBackgroundAudio");
        Bridge.Eventually(() => bridge.Printed.Contains("Muted 0 background audio sessions"));
        bridge.Send("unmuteBackgroundAudio");
        bridge.Send("pttStartRequest");
        bridge.Next("pttStart");
        bridge.Send("pttStopRequest");
        bridge.Next("pttStop");
    }
}
