/*
 * Carries out text commands against the user's default browser. Run reads a command string, opens
 * YouTube search or watch pages or other URLs, and returns a short status key such as "results",
 * "done" or "unavailable". Executable finds the browser's program file, and IsForeground limits
 * the UI Automation reads to that browser's foreground window. YouTube results are read from that
 * window's accessibility tree into the shared choices list, ranked, and started by clicking the
 * page's Play button. Pause, play and seek go through the Windows media session that SameBrowser
 * and ActivePlayer match to the same browser, while the query, choices and selected fields keep
 * state between Run calls until Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Automation;
using Microsoft.Win32;

namespace IxroRia {
    static partial class DefaultBrowser {
        /// <summary>
        /// Compared exactly against Uri.IdnHost, so any other subdomain is not treated as YouTube.
        /// </summary>
        readonly static string[] ytHosts = {"youtube.com", "www.youtube.com", "m.youtube.com"};

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        static extern int AssocQueryString(uint flags, uint type, string association,
            string verb, StringBuilder output, ref uint length);

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hwnd, StringBuilder title, int capacity);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr handle, out uint process);

        internal static string Executable() {
            // The buffer holds 2048 characters, and length is passed by reference so the call can
            // report how much it used.
            uint length = 2048; var path = new StringBuilder((int)length);
            // First asks the shell which program handles the https "open" verb, and accepts the
            // answer only when it names an existing file.
            if(AssocQueryString(0x00001000, 2, "https", "open", path, ref length) == 0 && File.Exists(path.ToString()))
                return path.ToString();
            // Fallback path: read the per-user UserChoice ProgId for https, then that ProgId's
            // open command line. A missing ProgId ends the search with an empty string.
            var progId = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\" +
                @"Associations\UrlAssociations\https\UserChoice", "ProgId", "") as string;
            if(string.IsNullOrEmpty(progId)) return "";
            var command = Registry.GetValue(@"HKEY_CLASSES_ROOT\" + progId + @"\shell\open\command",
                "", "") as string;
            // Takes the executable from the command line, quoted or not: "\"C:\\Apps\\b.exe\" --
            // %1" gives C:\Apps\b.exe through group 1, and "C:\\b\\b.exe %1" gives it through
            // group 2.
            var match = Regex.Match(command ?? "", @"^\s*""([^""]+\.exe)""|^\s*(.+?\.exe)(?:\s|$)",
                RegexOptions.IgnoreCase);
            var result = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            // Failure is reported as an empty string, not null, so callers can compare the result
            // or take its file name directly.
            return File.Exists(result) ? result : "";
        }

        internal static bool IsForeground() {
            try {
                // Finds which process owns the foreground window.
                uint process; GetWindowThreadProcessId(GetForegroundWindow(), out process);
                // Compares that process's main module path with the default browser's path,
                // ignoring case. Any exception, for example when the process cannot be inspected
                // or has exited, counts as not foreground.
                using(var running = Process.GetProcessById((int)process))
                    return string.Equals(running.MainModule.FileName, Executable(),
                        StringComparison.OrdinalIgnoreCase);
            } catch(Exception) {
                return false;
            }
        }

        static bool Yt(Uri u) {
            // Accepts only https URLs on the listed hosts that have no user-info part.
            return u != null && u.Scheme == "https" && ytHosts.Contains(u.IdnHost) && u.UserInfo.Length == 0;
        }

        internal static void Open(string address) {
            Uri url;
            // Only absolute http or https addresses without user info are opened. Anything else
            // throws an IOException whose message is in Russian.
            if(!Uri.TryCreate(address, UriKind.Absolute, out url) || ((url.Scheme != "https" &&
                url.Scheme != "http") || url.UserInfo.Length != 0))
                throw new IOException("Недопустимый адрес сайта.");
            // UseShellExecute hands the URL to the shell, so it opens in the registered default
            // browser.
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// Scores a search result so that Run's "yt:best" can choose a video. Words from the term
        /// found in the title dominate, the view count adds a little, and earlier positions get a
        /// bonus.
        /// </summary>
        internal static double Rank(Video video, string term, int pos) {
            // The term is split into distinct lower-case runs of letters and digits, so "cat cat"
            // counts as one word.
            var words = Regex.Matches(term.ToLowerInvariant(), @"[\p{L}\p{N}]+").Cast<Match>()
                .Select(word => word.Value).Distinct().ToArray();
            var title = video.title.ToLowerInvariant();
            // Fraction of the term's words that appear in the title. Math.Max keeps a term with no
            // words from dividing by zero, and its coverage is then 0.
            var coverage = (double)words.Count(title.Contains) / Math.Max(1, words.Length);
            // Non-breaking spaces are turned into spaces first, so "1 234 views" still matches.
            // Lower-casing lets "K" or "M" match the unit group.
            var views = Regex.Match((video.meta ?? "").ToLowerInvariant().Replace("\u00A0", " "),
                @"([\d][\d ,.]*?)\s*(тыс\.?|млн|млрд|k|m|b)?\s*(?:просмотр|views?)");
            double count = 0;
            if(views.Success) {
                var unit = views.Groups[2].Value;
                var number = views.Groups[1].Value.Trim().Replace(" ", "");
                // Without a unit, commas and dots are thousands separators and are removed
                // ("12,345" becomes 12345). With a unit, a comma is a decimal mark ("1,2 млн"
                // becomes 1.2 and then 1,200,000).
                number = unit.Length == 0 ? number.Replace(",", "").Replace(".", "") : number.Replace(',', '.');
                if(double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out count)) {
                    if(unit.StartsWith("тыс") || unit == "k") count *= 1000;
                    else if(unit == "млн" || unit == "m") count *= 1e6;
                    else if(unit == "b" || unit == "млрд") count *= 1e9;
                }
            }
            // Worked example: term "cat video", title "funny cat", 1.2e6 views, pos 0. That gives
            // 5×0.5 = 2.5, plus log10(1,200,001)≈6.08×0.18≈1.09, plus 1.5/1 = 1.5, for about 5.09.
            // The view part is capped at 8×0.18 = 1.44.
            return 5 * coverage + Math.Min(8, Math.Log10(1 + count)) * 0.18 + 1.5 / (1 + 0.24 * pos);
        }

        internal static void Reset() {
            // Forgets the current search so the next command starts from no query and no chosen
            // video.
            choices.Clear(); selected = -1; query = "";
        }

        static string SearchUrl(string text) {
            // The text is percent-escaped, so spaces, ampersands and non-Latin letters keep their
            // meaning inside the query string.
            return "https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(text);
        }

        static string Value(AutomationElement e) {
            object pattern;
            // The value pattern usually holds the address of a document or link. An empty value
            // falls through to the property lookup below.
            if(e.TryGetCurrentPattern(ValuePattern.Pattern, out pattern)) {
                var value = ((ValuePattern)pattern).Current.Value;
                if(!string.IsNullOrEmpty(value)) return value;
            }
            // Falls back to the automation property with this id, looked up at run time. An
            // unknown id or a non-string value gives an empty string.
            var property = AutomationProperty.LookupById(30093);
            return (property == null ? "" : e.GetCurrentPropertyValue(property, true) as string) ?? "";
        }

        static Uri AsUrl(string text) {
            if(string.IsNullOrWhiteSpace(text)) return null;
            var raw = text.Contains("://") ? text : "https://" + text;
            Uri result; return Uri.TryCreate(raw, UriKind.Absolute, out result) ? result : null;
        }

        static AutomationElement YoutubeDocument(Func<Uri, bool> match) {
            // Reads nothing unless the default browser owns the foreground window, so other
            // applications' trees are never searched.
            if(!IsForeground()) return null;
            var root = AutomationElement.FromHandle(GetForegroundWindow());
            var documents = root.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document));
            foreach(AutomationElement document in documents) {
                // Offscreen documents, such as background tabs, are skipped. The first visible
                // YouTube document that passes the caller's predicate is returned.
                var url = document.Current.IsOffscreen ? null : AsUrl(Value(document));
                if(Yt(url) && match(url)) return document;
            }
            return null;
        }

        static List<Video> ReadChoices(string term) {
            var found = new List<Video>(); var seen = new HashSet<string>();
            // Only a results page whose search_query equals this exact term is used, so a page
            // left over from an older search is ignored.
            var page = YoutubeDocument(url => url.AbsolutePath == "/results" &&
                HttpUtility.ParseQueryString(url.Query)["search_query"] == term);
            if(page == null) return found;
            foreach(AutomationElement link in page.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Hyperlink))) {
                var url = AsUrl(Value(link));
                if(!Yt(url) || url.AbsolutePath != "/watch") continue;
                var id = HttpUtility.ParseQueryString(url.Query)["v"];
                var name = link.Current.Name;
                if(string.IsNullOrWhiteSpace(name)) continue;
                // Keeps links whose v parameter has 11 characters of the listed kind and that have
                // not been seen yet, because one video can appear as several links.
                if(Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{11}$") && seen.Add(id)) {
                    // The link's accessible name is used as both title and meta, so Rank parses
                    // the view count out of that same text. The list stops at 15 entries.
                    found.Add(new Video { id = id, title = name, meta = name });
                    if(found.Count >= 15) break;
                }
            }
            return found;
        }

        static async Task<bool> Collect(string term, CancellationToken cancel) {
            // Results can take a while to render, so the page is read every 350 ms for up to 12
            // seconds. The do-while loop makes at least one attempt.
            var deadline = DateTime.UtcNow.AddSeconds(12);
            do {
                cancel.ThrowIfCancellationRequested();
                try {
                    // The automation read runs off the calling thread. A check follows it because
                    // cancellation can come while the read is in progress.
                    var found = await Task.Run(() => ReadChoices(term), cancel);
                    cancel.ThrowIfCancellationRequested();
                    if(found.Count > 0) {
                        // The shared choices list is replaced only by a non-empty result, so a
                        // failed collection leaves it empty.
                        choices = found; return true;
                    }
                } catch(ElementNotAvailableException) {
                } catch(COMException) {}
                // These exceptions come from a tree that changed during the read and are treated
                // as "try again".
                await Task.Delay(350, cancel);
            } while(DateTime.UtcNow < deadline);
            return false;
        }

        /// <summary>
        /// Plain holder for one search result: the video id, the link text used as title, and the
        /// same text as meta for parsing view counts.
        /// </summary>
        internal class Video {
            public string id { get; set; }
            public string title { get; set; }
            public string meta { get; set; }
        }

        static string VisibleQuery() {
            var term = "";
            // The predicate records the first visible results page's search_query, or an empty
            // string, as a side effect. Its second clause is always true once the path is
            // /results.
            YoutubeDocument(url => url.AbsolutePath == "/results" &&
                ((term = HttpUtility.ParseQueryString(url.Query)["search_query"] ?? "") != null));
            return term;
        }

        // 1 - нажали Play, 2 - уже идёт.
        static int PlayerState(string id, bool invokePlay) {
            // Returns 0 when there is no visible watch page for this id or no matching button.
            // Buttons are checked in tree order, and a Pause button means the video is already
            // playing.
            var player = YoutubeDocument(url => url.AbsolutePath == "/watch" &&
                HttpUtility.ParseQueryString(url.Query)["v"] == id);
            if(player == null) return 0;
            foreach(AutomationElement button in player.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button))) {
                var name = (button.Current.Name ?? "").Trim();
                // The button names end with "(k)", written with either a Latin or a Cyrillic
                // letter, and matching ignores case.
                if(Regex.IsMatch(name, @"^(?:Pause|Пауза|Приостановить)\s*\([kк]\)",
                    RegexOptions.IgnoreCase)) return 2;
                object pattern;
                // Play is clicked only when the caller allows it, so StartVideo clicks at most
                // once and then only waits to see a Pause button.
                if(invokePlay && Regex.IsMatch(name, @"^(?:Play|Воспроизвести|Смотреть)\s*\([kк]\)",
                    RegexOptions.IgnoreCase) &&
                    button.TryGetCurrentPattern(InvokePattern.Pattern, out pattern)) {
                    ((InvokePattern)pattern).Invoke();
                    return 1;
                }
            }
            return 0;
        }

        static bool ChangeVolume(bool louder) {
            // Any visible watch page will do, whatever its video id.
            var player = YoutubeDocument(url => url.AbsolutePath == "/watch");
            if(player == null) return false;
            foreach(AutomationElement control in player.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Slider))) {
                if(!Regex.IsMatch(control.Current.Name ?? "", "volume|громк", RegexOptions.IgnoreCase)) continue;
                object pattern;
                if(!control.TryGetCurrentPattern(RangeValuePattern.Pattern, out pattern)) continue;
                var range = (RangeValuePattern)pattern;
                var value = range.Current;
                if(value.IsReadOnly) continue;
                // Moves by 15% of the slider's range and clamps to the limits. With a range of
                // 0–100 and a value of 90, "louder" aims for 105 and is set to 100. Only the first
                // writable volume slider is changed.
                var target = value.Value + (louder ? 1 : -1) * 0.15 * (value.Maximum - value.Minimum);
                range.SetValue(Math.Min(value.Maximum, Math.Max(value.Minimum, target)));
                return true;
            }
            return false;
        }

        // Страница может ещё грузиться; затем нажимаем Play в плеере страницы.
        static async Task<string> StartVideo(string id, CancellationToken cancel) {
            // Polls 24 times at 350 ms, about 8.4 seconds plus the time spent reading, waiting for
            // the player to show its Pause button.
            Open("https://www.youtube.com/watch?v=" + id); var attempted = false;
            for(var i = 0; i < 24; i++) {
                await Task.Delay(350, cancel);
                try {
                    // Once a Play click has been made, later polls only observe, so the video is
                    // not toggled back to paused.
                    var state = await Task.Run(() => PlayerState(id, !attempted), cancel);
                    if(state == 2) return "video";
                    attempted |= state == 1;
                } catch(ElementNotAvailableException) {
                } catch(COMException) {}
            }
            return "unavailable";
        }

        /// <summary>
        /// The state below stays in place between Run calls. selected is an index into choices, or
        /// -1 when nothing has been chosen.
        /// </summary>
        static List<Video> choices = new List<Video>();
        static string query = "";
        static int selected = -1;

        static bool SameBrowser(string id, string exe) {
            // Matches a media session's app id to the browser executable by file name. For
            // example, chrome.exe matches "Chrome" or "ChromeHTML".
            var name = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
            if(string.IsNullOrEmpty(name)) return false;
            var source = (id ?? "").ToLowerInvariant();
            // The Edge executable name does not appear in its packaged app ids, so those prefixes
            // are recognised separately.
            if(name == "msedge" && (source.StartsWith("microsoft.microsoftedge_") ||
                (source.StartsWith("microsoft.autogenerated.") && source.Contains("msedge"))))
                return true;
            // A generic "browser.exe" is renamed only when its path contains "Yandex".
            if(name == "browser" && exe.IndexOf("Yandex", StringComparison.OrdinalIgnoreCase) >= 0)
                name = "yandex";
            // The name must stand alone between separators or at the ends, so "edge" does not
            // match "hedgehog".
            return Regex.IsMatch(source, @"(?:^|[.\\!_ /-])" + Regex.Escape(name) + @"(?:$|[.\\!_ /-])") ||
                source == name + "html";
        }

        internal static async Task<string> Run(string cmd, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            // Play, pause and seek go through the media session instead of the page's
            // accessibility tree.
            if(cmd == "yt:pause" || cmd == "yt:play" || cmd.StartsWith("media:"))
                return await Media(cmd, cancel);
            if(cmd.StartsWith("web:search:")) {
                // Everything after "web:search:" is passed to Sites.Search, and the resulting
                // address goes through Open's checks.
                Open(Sites.Search(cmd.Substring(11))); return "results";
            }
            if(cmd == "yt:louder" || cmd == "yt:quieter") {
                return await Task.Run(() => ChangeVolume(cmd == "yt:louder"), cancel)
                    ? "done" : "unavailable";
            }
            if(cmd.StartsWith("browser:")) {
                // Keystrokes are sent only when the browser is in front, otherwise they would
                // reach another window.
                if(!IsForeground()) return "unavailable";
                // Alt+Left and Alt+Right in SendKeys notation, then F5 and Page Up/Down. Unknown
                // browser commands return "unavailable".
                var shortcuts = new Dictionary<string, string> {
                    { "browser:back", "%{LEFT}" }, { "browser:forward", "%{RIGHT}" },
                    { "browser:reload", "{F5}" }, { "browser:up", "{PGUP}" },
                    { "browser:down", "{PGDN}" } };
                string keyboard;
                if(!shortcuts.TryGetValue(cmd, out keyboard)) return "unavailable";
                System.Windows.Forms.SendKeys.SendWait(keyboard); return "done";
            }
            if(cmd == "yt:query") return "which";
            // "why" is possible only after a video has been started from the current choices.
            if(cmd == "yt:why") return selected >= 0 ? "why" : "which";
            var newSearch = cmd.StartsWith("yt:choose:") || cmd.StartsWith("yt:search:");
            if(newSearch) {
                // Both prefixes are 10 characters long, so one Substring serves both. A new search
                // clears the earlier choices and selection.
                query = cmd.Substring(10).Trim(); selected = -1; choices.Clear();
                if(query.Length == 0) return "which";
                Open(SearchUrl(query));
                // "yt:choose:" searches and then continues as "yt:best", so the top-ranked result
                // is started.
                if(cmd.StartsWith("yt:search:")) return "results"; cmd = "yt:best";
            }
            if(cmd == "yt:list" && query.Length > 0) {
                Open(SearchUrl(query)); return "results";
            }
            // Without a remembered query, the one on the visible results page is adopted, which
            // lets commands work on a search the user started by hand.
            if(query.Length == 0) query = await Task.Run(() => VisibleQuery(), cancel);
            if(query.Length == 0) return "which";
            // Choices are collected only once per query and reused afterwards by next, prev and
            // index commands.
            if(choices.Count == 0 && !await Collect(query, cancel)) return "empty";
            // With nothing selected, "yt:next" gives 0 and "yt:prev" gives -2, which is rejected.
            // Unrecognised commands leave -1.
            var target = cmd == "yt:next" ? selected + 1 : cmd == "yt:prev" ? selected - 1 : -1;
            // Collect only fills choices with a non-empty list, so First always has a candidate
            // here.
            if(cmd == "yt:best") target = Enumerable.Range(0, choices.Count)
                .OrderByDescending(i => Rank(choices[i], query, i)).First();
            // Indices from the command are 1-based; a non-numeric index gives -1, which is rejected
            // below.
            if(cmd.StartsWith("yt:index:")) target = int.TryParse(cmd.Substring(9), out target) ? target - 1 : -1;
            if(target < 0 || target >= choices.Count) return "chooseagain";
            cancel.ThrowIfCancellationRequested();
            // The selection is recorded before playback is confirmed, so next and prev move from
            // this video even if it reports "unavailable".
            selected = target; return await StartVideo(choices[target].id, cancel);
        }

        internal static async Task<Windows.Media.Control.GlobalSystemMediaTransportControlsSession>
            ActivePlayer() {
            var manager = await Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager
                .RequestAsync();
            var exe = Executable();
            // Only sessions from the default browser count. With none of them, null is returned
            // even if another application is playing.
            var candidates = manager.GetSessions().Where(s => SameBrowser(s.SourceAppUserModelId, exe)).ToList();
            var current = manager.GetCurrentSession();
            if(candidates.Count == 1) return candidates[0];
            // With several browser sessions, the one whose media title appears in the foreground
            // window title wins, but only when exactly one matches.
            if(candidates.Count > 1 && IsForeground()) {
                var title = new StringBuilder(800); GetWindowText(GetForegroundWindow(), title, title.Capacity);
                var matches = new List<Windows.Media.Control.GlobalSystemMediaTransportControlsSession>();
                foreach(var candidate in candidates) {
                    var media = await candidate.TryGetMediaPropertiesAsync();
                    var part = media.Title;
                    if(!string.IsNullOrWhiteSpace(part) && title.ToString()
                        .IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) matches.Add(candidate);
                }
                if(matches.Count == 1) return matches[0];
            }
            // If that is still ambiguous, the system's current session is used, provided it also
            // belongs to the browser.
            return current != null && candidates.Count > 1 && SameBrowser(current.SourceAppUserModelId, exe) ?
                current : null;
        }

        static async Task<string> Media(string cmd, CancellationToken cancel) {
            var session = await ActivePlayer();
            return session == null ? "unavailable" : await ControlPlayer(session, cmd, cancel);
        }

        /// <summary>
        /// Commands are "yt:pause", "yt:play", or "media:&lt;mode&gt;:&lt;seconds&gt;", where mode
        /// "at" seeks to an absolute time and any other mode seeks relative to now.
        /// </summary>
        static async Task<string> ControlPlayer(Windows.Media.Control.GlobalSystemMediaTransportControlsSession session,
            string cmd, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            var info = session.GetPlaybackInfo(); var controls = info.Controls;
            if(cmd == "yt:pause" || cmd == "yt:play") {
                var pause = cmd == "yt:pause";
                var status = pause ? Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
                    : Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                // The command succeeds at once when the player is already in the requested state.
                if(info.PlaybackStatus == status) return pause ? "paused" : "play";
                if(pause ? !controls.IsPauseEnabled : !controls.IsPlayEnabled)
                    return "unavailable";
                var accepted = pause ? await session.TryPauseAsync() : await session.TryPlayAsync();
                if(!accepted) return "unavailable";
                // The player can accept the request before its reported status changes, so the
                // status is polled for up to 1.5 seconds.
                for(var i = 0; i < 15 && session.GetPlaybackInfo().PlaybackStatus != status; i++) {
                    await Task.Delay(100, cancel);
                }
                return session.GetPlaybackInfo().PlaybackStatus != status ? "unavailable" :
                    pause ? "paused" : "play";
            }
            var parts = cmd.Split(':');
            int amount;
            // The amount must be an integer within one day either way, and the session must allow
            // position changes.
            if(parts.Length != 3 || !int.TryParse(parts[2], out amount) || Math.Abs((long)amount) > 24 * 3600 ||
                !controls.IsPlaybackPositionEnabled) return "unavailable";
            var timeline = session.GetTimelineProperties();
            if(timeline.MaxSeekTime <= timeline.MinSeekTime) return "unavailable";
            var current = timeline.Position.TotalSeconds;
            // The reported position is as of LastUpdatedTime, so while playing it is moved forward
            // by the elapsed time times the rate. For example, 60 s reported 2 s ago at rate 1
            // becomes 62 s.
            if(info.PlaybackStatus == Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) {
                var elapsed = DateTimeOffset.UtcNow - timeline.LastUpdatedTime;
                current += Math.Max(0, elapsed.TotalSeconds) * (info.PlaybackRate ?? 1);
            }
            // Continuing that example, a relative amount of 10 gives 72 s, and the target is then
            // clamped into the seek range.
            var target = parts[1] == "at" ? amount : current + amount;
            target = Math.Max(timeline.MinSeekTime.TotalSeconds,
                Math.Min(timeline.MaxSeekTime.TotalSeconds, target));
            cancel.ThrowIfCancellationRequested();
            if(!await session.TryChangePlaybackPositionAsync(TimeSpan.FromSeconds(target).Ticks)) return "unavailable";
            // The seek counts as done once the position is within 2.5 seconds of the target,
            // checked for up to 2 seconds.
            for(var i = 0; i < 20; i++) {
                await Task.Delay(100, cancel);
                if(Math.Abs(session.GetTimelineProperties().Position.TotalSeconds - target) <= 2.5)
                    return "done";
            }
            return "unavailable";
        }
    }
}
