// Stand-in for Windows' audio engine as NAudio's Core Audio classes present it (the real NAudio
// needs Windows' COM audio service): only the members that the bridge calls. The default render
// endpoint's sessions are the "audioSessions" of the JSON file named by DESKTOP_JSON,
// [{"processId": 1234, "mute": false}, ...]; setting Mute writes the file back. With no file
// there is no audio endpoint, and GetDefaultAudioEndpoint throws as Windows does.
using System.Text.Json.Nodes;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render }

    public enum Role { Multimedia }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var path = Environment.GetEnvironmentVariable("DESKTOP_JSON");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new InvalidOperationException("No audio endpoint found");
            return new MMDevice(path);
        }

        public void Dispose() { }
    }

    public class MMDevice : IDisposable
    {
        internal MMDevice(string path) => AudioSessionManager = new AudioSessionManager(path);

        public AudioSessionManager AudioSessionManager { get; }

        public void Dispose() { }
    }

    public class AudioSessionManager
    {
        private readonly string path;

        internal AudioSessionManager(string path) => this.path = path;

        /// <summary>The sessions as the file lists them now.</summary>
        public SessionCollection Sessions
        {
            get
            {
                var sessions = JsonNode.Parse(File.ReadAllText(path))?["audioSessions"]?.AsArray();
                var count = sessions?.Count ?? 0;
                return new SessionCollection(Enumerable.Range(0, count)
                    .Select(i => new AudioSessionControl(path, i, (uint)(int)sessions![i]!["processId"]!))
                    .ToArray());
            }
        }
    }

    public class SessionCollection
    {
        private readonly AudioSessionControl[] sessions;

        internal SessionCollection(AudioSessionControl[] sessions) => this.sessions = sessions;

        public int Count => sessions.Length;
        public AudioSessionControl this[int index] => sessions[index];
    }

    public class AudioSessionControl
    {
        internal AudioSessionControl(string path, int index, uint processId)
        {
            GetProcessID = processId;
            SimpleAudioVolume = new SimpleAudioVolume(path, index);
        }

        public uint GetProcessID { get; }
        public SimpleAudioVolume SimpleAudioVolume { get; }
    }

    /// <summary>Reads and writes one session's "mute" in the file.</summary>
    public class SimpleAudioVolume
    {
        private readonly string path;
        private readonly int index;

        internal SimpleAudioVolume(string path, int index)
        {
            this.path = path;
            this.index = index;
        }

        public bool Mute
        {
            get => (bool?)JsonNode.Parse(File.ReadAllText(path))!["audioSessions"]![index]!["mute"] ?? false;
            set
            {
                var desktop = JsonNode.Parse(File.ReadAllText(path))!;
                desktop["audioSessions"]![index]!["mute"] = value;
                // Written beside it and moved over it in one step, so no reader sees it half written.
                File.WriteAllText(path + ".new", desktop.ToJsonString(new() { WriteIndented = true }));
                File.Replace(path + ".new", path, null);
            }
        }
    }
}
