// Stand-in for the Windows media-session API (Windows.Media.Control), which no package serves for
// net48 and which only Windows has. It holds the types and members that DefaultBrowser calls. While
// LORVITOR_BROWSER names the default browser (as the shlwapi stand-in answers), the manager holds one
// session of that browser: a four-minute video, playing, that pause, play and seek change. While it
// plays, its timeline is reported anew every five seconds, as a browser reports it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Media.Control {
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager {
        readonly List<GlobalSystemMediaTransportControlsSession> sessions = new List<GlobalSystemMediaTransportControlsSession>();
        GlobalSystemMediaTransportControlsSessionManager() {
            var browser = GlobalSystemMediaTransportControlsSession.Browser();
            if (browser != null) sessions.Add(browser);
        }
        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() {
            return Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());
        }
        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() { return sessions; }
        public GlobalSystemMediaTransportControlsSession GetCurrentSession() { return sessions.Count > 0 ? sessions[0] : null; }
    }

    public sealed class GlobalSystemMediaTransportControlsSession {
        static readonly TimeSpan Length = TimeSpan.FromMinutes(4), Refresh = TimeSpan.FromSeconds(5);
        static readonly object shared = new object();
        static GlobalSystemMediaTransportControlsSession browser;
        readonly object gate = new object();
        readonly string app;
        bool playing = true;
        TimeSpan position;
        DateTimeOffset changed = DateTimeOffset.UtcNow;
        GlobalSystemMediaTransportControlsSession(string app) { this.app = app; }

        /// <summary>The default browser's session, kept while LORVITOR_BROWSER names the same browser.</summary>
        internal static GlobalSystemMediaTransportControlsSession Browser() {
            string exe = Environment.GetEnvironmentVariable("LORVITOR_BROWSER");
            if (string.IsNullOrEmpty(exe)) return null;
            string app = Path.GetFileNameWithoutExtension(exe);
            lock (shared) if (browser == null || browser.app != app) browser = new GlobalSystemMediaTransportControlsSession(app);
            return browser;
        }
        public string SourceAppUserModelId { get { return app; } }
        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() {
            return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties { Title = "Видео" });
        }
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() {
            lock (gate) return new GlobalSystemMediaTransportControlsSessionPlaybackInfo {
                Controls = new GlobalSystemMediaTransportControlsSessionPlaybackControls { IsPauseEnabled = true, IsPlayEnabled = true, IsPlaybackPositionEnabled = true },
                PlaybackStatus = playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                PlaybackRate = 1
            };
        }
        /// <summary>Where the video stands at a time since the last change; it stops at its end.</summary>
        TimeSpan At(DateTimeOffset time) { return playing ? TimeSpan.FromTicks(Math.Min(Length.Ticks, (position + (time - changed)).Ticks)) : position; }
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() {
            lock (gate) {
                var updated = playing ? changed + TimeSpan.FromTicks((DateTimeOffset.UtcNow - changed).Ticks / Refresh.Ticks * Refresh.Ticks) : changed;
                return new GlobalSystemMediaTransportControlsSessionTimelineProperties { Position = At(updated), MinSeekTime = TimeSpan.Zero, MaxSeekTime = Length, LastUpdatedTime = updated };
            }
        }
        Task<bool> Change(bool? play, long? ticks) {
            lock (gate) {
                if (ticks < 0 || ticks > Length.Ticks) return Task.FromResult(false);
                var now = DateTimeOffset.UtcNow;
                position = ticks.HasValue ? TimeSpan.FromTicks(ticks.Value) : At(now);
                changed = now;
                playing = play ?? playing;
                return Task.FromResult(true);
            }
        }
        public Task<bool> TryPauseAsync() { return Change(false, null); }
        public Task<bool> TryPlayAsync() { return Change(true, null); }
        public Task<bool> TryChangePlaybackPositionAsync(long position) { return Change(null, position); }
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
