// Stand-in for the Windows media-session API (Windows.Media.Control), which no package serves for
// net48 and which only Windows has. It holds the types and members that DefaultBrowser calls; its
// manager holds no sessions, so media commands answer "unavailable" off Windows.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Media.Control {
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager {
        readonly List<GlobalSystemMediaTransportControlsSession> sessions = new List<GlobalSystemMediaTransportControlsSession>();
        GlobalSystemMediaTransportControlsSessionManager() { }
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() {
            return Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());
        }
        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return sessions; }
        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return sessions.Count > 0 ? sessions[0] : null; }
    }

    public sealed class GlobalSystemMediaTransportControlsSession {
        GlobalSystemMediaTransportControlsSession() { }
        public string SourceAppUserModelId { get { throw Missing(); } }
        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() { throw Missing(); }
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() { throw Missing(); }
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() { throw Missing(); }
        public Task<bool> TryPauseAsync() { throw Missing(); }
        public Task<bool> TryPlayAsync() { throw Missing(); }
        public Task<bool> TryChangePlaybackPositionAsync(long position) { throw Missing(); }
        static Exception Missing() { return new PlatformNotSupportedException("Media sessions exist only on Windows."); }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties {
        public string Title { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo {
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; internal set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
        public double? PlaybackRate { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls {
        public bool IsPauseEnabled { get; internal set; }
        public bool IsPlayEnabled { get; internal set; }
        public bool IsPlaybackPositionEnabled { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties {
        public TimeSpan Position { get; internal set; }
        public TimeSpan MinSeekTime { get; internal set; }
        public TimeSpan MaxSeekTime { get; internal set; }
        public DateTimeOffset LastUpdatedTime { get; internal set; }
    }
}
