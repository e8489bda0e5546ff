/*
 * Hosts a WebView2 browser in a WinForms window with a back, forward and reload bar, an address
 * box, and a button that sends selected page text to DesktopAssistant.CommentPage after the user
 * confirms. The constructor starts Initialize, and Open and Run await its task before touching
 * CoreWebView2. Run takes text commands: "browser:" commands navigate or scroll, and "yt:"
 * commands search YouTube, pick a result and control the playing video, each returning a short
 * status word. Search and Select poll web.Source every 250 ms until the expected page loads, then
 * read the page with injected scripts. The fields query, choices and selected hold the search
 * state that Search, Select, Run and RankAt share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxroRia
{
    sealed class BrowserWindow : Form
    {
        /// <summary>
        /// Adds no members, so the id and title that Search and Select read come from the base type
        /// when the script's JSON array is deserialized into List&lt;Video&gt;.
        /// </summary>
        internal class Video : DefaultBrowser.Video {}
        /// <summary>
        /// Returns at most 15 result rows as {id, title, meta}, dropping rows whose link is not a
        /// same-origin /watch URL and truncating title to 300 and meta to 140 characters.
        /// </summary>
        static readonly string readVideos = @"(()=>Array.from(document.querySelectorAll('ytd-video-renderer')).map(row=>{
          const a=row.querySelector('a#video-title[href]');if(!a)return null;
          const u=new URL(a.href);if(u.origin!==location.origin||u.pathname!=='/watch')return null;
          return {id:u.searchParams.get('v'),title:(a.title||a.textContent).trim().slice(0,300),meta:(row.querySelector('#metadata-line')?.innerText||'').slice(0,140)};
        }).filter(Boolean).slice(0,15))()";

        readonly WebView2 web = new WebView2();
        readonly TextBox address;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Task from Initialize; Open and Run await it, and the bar's handlers check CoreWebView2
        /// for null instead.
        /// </summary>
        private readonly Task ready;
        /// <summary>
        /// Static so the loader folder is set once per process, before the first environment is
        /// created, and later windows skip the call.
        /// </summary>
        static bool loaderSet;
        /// <summary>
        /// Replaced or cleared by Search and cleared by Open, so an index always refers to the
        /// latest search.
        /// </summary>
        List<Video> choices = new List<Video>();
        string query = "";
        /// <summary>
        /// Index in choices of the video Select confirmed as loaded, or -1 when none; yt:next and
        /// yt:prev step from it.
        /// </summary>
        int selected = -1;

        internal BrowserWindow()
        {
            Text = "LORVITOR · Браузер"; BackColor = Color.FromArgb(22, 22, 24);
            ClientSize = new Size(1110, 730); MinimumSize = new Size(450, 340);
            var bar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 41, ColumnCount = 5,
                Padding = new Padding(5), BackColor = BackColor };
            foreach (var caption in new[] { "‹", "›", "↻" }) {
                bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 39));
                var b = new Button { Text = caption, ForeColor = Color.White, BackColor = BackColor,
                    FlatStyle = FlatStyle.Flat, Dock = DockStyle.Fill };
                b.FlatAppearance.BorderSize = 0; b.AccessibleName = caption == "‹" ? "Назад" : caption == "›" ? "Вперёд" : "Обновить";
                // Each button gets its own caption value, so one shared handler body serves all
                // three buttons.
                b.Click += (s, e) => {
                    if (web.CoreWebView2 == null) return;
                    if (caption == "‹" && web.CanGoBack) web.GoBack();
                    if (caption == "›" && web.CanGoForward) web.GoForward();
                    if (caption == "↻") web.Reload();
                };
                bar.Controls.Add(b);
            }
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            address = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None,
                BackColor = BackColor, ForeColor = Color.Gainsboro, Margin = new Padding(10, 6, 0, 0) };
            bar.Controls.Add(address);
            address.KeyDown += (s, e) => {
                if (e.KeyCode != Keys.Enter || web.CoreWebView2 == null) return;
                e.SuppressKeyPress = true;
                // Only absolute http or https text navigates, so input such as "example.com" with
                // no scheme is ignored.
                Uri u; if (Uri.TryCreate(address.Text, UriKind.Absolute, out u) &&
                    (u.Scheme == "http" || u.Scheme == "https")) web.CoreWebView2.Navigate(u.AbsoluteUri);
            };
            var comment = new Button { Text = "Разобрать с LORVITOR", ForeColor = Color.White,
                BackColor = BackColor, FlatStyle = FlatStyle.Flat, Dock = DockStyle.Fill };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138));
            bar.Controls.Add(comment);
            comment.Click += async (s, e) => {
                if (web.CoreWebView2 == null || web.Source == null) return;
                comment.Enabled = false;
                try {
                    string url = web.Source.GetLeftPart(UriPartial.Path);
                    // Prefers the current selection over the whole body text, capped at 2300
                    // characters; the result arrives JSON-encoded, hence the Deserialize call.
                    string text = await web.ExecuteScriptAsync(
                        "String(getSelection()?.toString()||document.body?.innerText||'').slice(0,2300)");
                    string selected = json.Deserialize<string>(text);
                    if (String.IsNullOrWhiteSpace(selected)) return;
                    if (MessageBox.Show("Отправить этот фрагмент в ваш личный чат LORVITOR?\n\n" + selected,
                        "LORVITOR · Комментарий к странице", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                    await DesktopAssistant.CommentPage(url, selected);
                } catch (UnauthorizedAccessException) {
                    DesktopAssistant.Connect();
                } catch (Exception) { MessageBox.Show("Комментарий не создан. Проверьте подключение и вход в аккаунт."); }
                finally { if (!IsDisposed) comment.Enabled = true; }
            };
            web.Dock = DockStyle.Fill;
            // Docking is laid out from the end of the Controls collection, so bar takes the top
            // strip before web fills the rest.
            Controls.Add(web); Controls.Add(bar);
            ready = Initialize();
            FormClosed += (s, e) => DesktopAssistant.BrowserClosed(this);
        }

        private async Task Initialize()
        {
            if (!loaderSet) {
                CoreWebView2Environment.SetLoaderDllFolderPath(Bundles.BrowserDir());
                loaderSet = true;
            }
            // All windows use the same profile folder under Program.Root.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.Root, "BrowserProfile"));
            await web.EnsureCoreWebView2Async(env);
            // Pages get no host objects and cannot post web messages to this window.
            web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            web.CoreWebView2.Settings.IsWebMessageEnabled = false;
            // Keeps the address box in step and reports every new location to DesktopAssistant.
            web.CoreWebView2.SourceChanged += (s, e) => {
                address.Text = web.Source.AbsoluteUri;
                DesktopAssistant.BrowserLocation(this, web.Source);
            };
            // Popups never open a new window: user-initiated http or https ones load in this view
            // and all others are dropped.
            web.CoreWebView2.NewWindowRequested += (s, e) => {
                e.Handled = true;
                Uri u; if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out u) &&
                    (u.Scheme == "http" || u.Scheme == "https")) web.CoreWebView2.Navigate(u.AbsoluteUri);
            };
        }

        internal async Task Open(string url, CancellationToken cancel)
        {
            await ready;
            cancel.ThrowIfCancellationRequested();
            // A new page makes earlier search results meaningless, so the YouTube state is reset
            // before navigating.
            choices.Clear(); selected = -1; query = "";
            web.CoreWebView2.Navigate(url);
            if (!Visible) Show();
            Activate();
        }

        static bool IsYoutube(Uri u) { return u != null && u.Scheme == "https" && (u.Host == "www.youtube.com" || u.Host == "youtube.com" || u.Host == "m.youtube.com"); }
        internal static double Rank(Video video, string term, int pos) { return DefaultBrowser.Rank(video, term, pos); }
        /// <summary>
        /// The term is escaped and hl=ru fixes the interface language of the results page.
        /// </summary>
        private string SearchUrl() { return "https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(query) + "&hl=ru"; }

        private async Task<string> Search(string term, CancellationToken cancel)
        {
            query = term; choices.Clear(); selected = -1;
            web.CoreWebView2.Navigate(SearchUrl());
            // 80 tries of 250 ms allow about 20 seconds. Returns "blocked" on a consent redirect,
            // "results" once a valid row appears, and "empty" on timeout.
            for (int attempt = 0; attempt < 80; attempt++) {
                await Task.Delay(250, cancel); if (IsDisposed) throw new OperationCanceledException();
                Uri u = web.Source;
                if (u != null && u.Host == "consent.youtube.com") return "blocked";
                // Waits until the URL is the results page for exactly this term, so a previous
                // page is never read as the new results.
                if (IsYoutube(u) && u.AbsolutePath == "/results" && HttpUtility.ParseQueryString(u.Query)["search_query"] == term) {
                    // The script checks location.href again and returns an empty array if the page
                    // moved after Source was read.
                    string raw = await web.ExecuteScriptAsync(
                        "location.href===" + json.Serialize(u.AbsoluteUri) + "?(" + readVideos + "):[]");
                    cancel.ThrowIfCancellationRequested();
                    var parsed = json.Deserialize<List<Video>>(raw);
                    // Keeps rows with a non-blank title and an 11-character id of letters, digits,
                    // "_" or "-"; for a duplicate id the first row wins, in page order. With no
                    // rows left the loop keeps polling.
                    if (parsed != null) choices = parsed.Where(v => v != null && !String.IsNullOrWhiteSpace(v.title) && Regex.IsMatch(v.id ?? "", "^[A-Za-z0-9_-]{11}$")).GroupBy(v => v.id).Select(g => g.First()).ToList();
                    if (choices.Count > 0) return "results";
                }
            }
            return "empty";
        }

        private async Task<string> Select(int n, CancellationToken cancel)
        {
            // Covers yt:prev from the first result (target -1) and yt:next past the end.
            if (n < 0 || n >= choices.Count) return "chooseagain";
            string id = choices[n].id;
            web.CoreWebView2.Navigate("https://www.youtube.com/watch?v=" + id);
            // 48 tries of 250 ms allow about 12 seconds before "unavailable".
            for (int attempt = 0; attempt < 48; attempt++) {
                await Task.Delay(250, cancel);
                if (web.Source != null && web.Source.Host == "consent.youtube.com") return "blocked";
                if (!IsYoutube(web.Source) || web.Source.AbsolutePath != "/watch" || HttpUtility.ParseQueryString(web.Source.Query)["v"] != id) continue;
                string raw = await web.ExecuteScriptAsync(
                    "(()=>{const u=new URL(location.href);if(u.searchParams.get('v')!==" + json.Serialize(id) + ")return '';if(document.querySelector('ytd-enforcement-message-view-model, ytd-player-error-message-renderer, #error-screen.ytp-error'))return 'blocked';return document.querySelector('#movie_player video')?'video':''})()");
                // ExecuteScriptAsync returns JSON, so string results carry their quotes; selected
                // changes only when a video element is found.
                if (raw == "\"blocked\"") return "blocked"; if (raw == "\"video\"") { selected = n; return "video"; }
            }
            return "unavailable";
        }

        internal async Task<string> Run(string cmd, CancellationToken cancel)
        {
            await ready; cancel.ThrowIfCancellationRequested();
            if (!Visible) Show(); Activate();
            if (cmd.StartsWith("browser:")) {
                // "browser:" has 8 characters, so "browser:back" gives "back".
                string op = cmd.Substring(8);
                if (op == "back") { if (!web.CanGoBack) return "unavailable"; web.GoBack(); }
                else if (op == "forward") { if (!web.CanGoForward) return "unavailable"; web.GoForward(); }
                else if (op == "reload") web.Reload();
                else await web.ExecuteScriptAsync(op == "down" ? "window.scrollBy(0,innerHeight*.8)" : "window.scrollBy(0,-innerHeight*.8)");
                return "done";
            }
            if (cmd.StartsWith("yt:search:") || cmd.StartsWith("yt:choose:")) {
                // Both prefixes have 10 characters. yt:choose goes on as yt:best only when the
                // search returned "results".
                bool choose = cmd.StartsWith("yt:choose:"); string term = cmd.Substring(10);
                string outcome = await Search(term, cancel); if (!choose || outcome != "results") return outcome; cmd = "yt:best";
            }
            if (cmd == "yt:query") return "which";
            if (cmd == "yt:why") return selected >= 0 ? "why" : "which";
            if (cmd == "yt:list" && query.Length > 0) return await Search(query, cancel);
            if (cmd == "yt:best" || cmd == "yt:next" || cmd == "yt:prev" || cmd.StartsWith("yt:index:")) {
                if (choices.Count == 0) return "which";
                // With nothing selected (-1), yt:next targets 0 and yt:prev targets -2, which
                // Select answers with "chooseagain".
                int target = cmd == "yt:next" ? selected + 1 : cmd == "yt:prev" ? selected - 1 : -1;
                // OrderByDescending is stable, so on a tie the earliest result wins.
                if (cmd == "yt:best") target = Enumerable.Range(0, choices.Count).OrderByDescending(RankAt).First();
                // The suffix counts from 1, so "yt:index:3" selects choices[2].
                if (cmd.StartsWith("yt:index:")) target = Int32.Parse(cmd.Substring(9)) - 1;
                return await Select(target, cancel);
            }
            if (!IsYoutube(web.Source) || web.Source.AbsolutePath != "/watch") return "unavailable";
            // Volume moves by 0.15 and is clamped to the range 0 to 1; an unknown command yields
            // null.
            string action = cmd == "yt:pause" ? "v.pause()" : cmd == "yt:play" ? "v.play().catch(()=>{})" : cmd == "yt:louder" ? "v.volume=Math.min(1,v.volume+.15)" : cmd == "yt:quieter" ? "v.volume=Math.max(0,v.volume-.15)" : null;
            if (action == null) return "unavailable";
            string ok = await web.ExecuteScriptAsync("(()=>{const v=document.querySelector('#movie_player video');if(!v)return false;" + action + ";return true})()");
            if (ok != "true") return "unavailable";
            // The play promise's rejection is swallowed, so after 200 ms the paused flag is
            // checked to confirm playback really started.
            if (cmd == "yt:play") {
                await Task.Delay(200, cancel);
                if (await web.ExecuteScriptAsync("document.querySelector('#movie_player video')?.paused===false") != "true") return "unavailable";
            }
            return cmd == "yt:pause" ? "paused" : cmd == "yt:play" ? "play" : "done";
        }

        /// <summary>
        /// Passes the position so Rank can weigh the page's own ordering.
        /// </summary>
        private double RankAt(int i) { return Rank(choices[i], query, i); }
    }
}
