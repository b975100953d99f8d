using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

/// <summary>
/// Mutes other apps' audio sessions on the default render endpoint while dictating, and unmutes
/// only the ones it muted. Failures are logged, never thrown.
/// </summary>
public class WindowsAudioManager : IAsyncDisposable
{
    private readonly AquaLogger logger = AquaLogger.Shared;
    private readonly object _lock = new object();
    /// <summary>
    /// Sessions muted by Mute and not yet unmuted; sessions that were muted already are not listed,
    /// so Unmute leaves them muted.
    /// </summary>
    private readonly List<AudioSessionControl> mutedSessions = new List<AudioSessionControl>();

    public void Mute()
    {
        lock (_lock)
        {
            try
            {
                var ownProcessId = (uint)Process.GetCurrentProcess().Id;
                using var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var sessions = device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    var session = sessions[i];
                    if (session.GetProcessID == ownProcessId || session.SimpleAudioVolume.Mute)
                        continue;
                    session.SimpleAudioVolume.Mute = true;
                    mutedSessions.Add(session);
                }
                logger.Info($"Muted {mutedSessions.Count} background audio sessions");
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to mute background audio: {ex.Message}");
            }
        }
    }

    public void Unmute()
    {
        lock (_lock)
        {
            foreach (var session in mutedSessions)
            {
                try
                {
                    session.SimpleAudioVolume.Mute = false;
                }
                catch (Exception ex)
                {
                    logger.Error($"Failed to unmute audio session of process {session.GetProcessID}: {ex.Message}");
                }
            }
            if (mutedSessions.Count > 0)
                logger.Info($"Unmuted {mutedSessions.Count} background audio sessions");
            mutedSessions.Clear();
        }
    }

    public ValueTask DisposeAsync()
    {
        Unmute();
        return default;
    }
}
