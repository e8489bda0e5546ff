/*
 * Runs a desktop voice assistant that takes commands as prefixed strings through Dispatch. Each
 * new command cancels the one before it and plays a short clip. It then hands an action to the
 * host program, opens an address in the browser, or streams a spoken chat answer from a web API. A
 * session cookie in one shared cookie container signs every API call; Restore reloads it from a
 * per-user DPAPI file and the login form writes it back. Tick deadlines for follow, conversation
 * and quiet let callers ask whether a follow-up or an ongoing chat is still open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxroRia {
    static class DesktopAssistant {
        static readonly CookieContainer cookies = new CookieContainer();
        /// <summary>
        /// Redirects are not followed, so a redirect status reaches EnsureSuccessStatusCode and
        /// throws. Relative paths such as "chats?kind=voice" resolve under the base address because
        /// it ends with a slash.
        /// </summary>
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri("https://assistant.example/api/"), Timeout = TimeSpan.FromSeconds(45) };
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static readonly Uri site = new Uri("https://assistant.example/");
        static readonly string sessionFile = Path.Combine(Program.Root, "desktop-session.bin");
        static CancellationTokenSource active;
        static BrowserWindow browser;
        static Form login;
        /// <summary>
        /// cid is the current voice chat id and pendingQuestion is a question saved to resend after
        /// login; the empty string means none.
        /// </summary>
        static string cid = "", pendingQuestion = "";
        /// <summary>
        /// UTC tick deadlines where zero means already expired; they are read and written through
        /// Interlocked because async continuations update them.
        /// </summary>
        static long conversation, follow, quiet;
        static volatile bool speaking, hasBrowser, isYoutube;
        internal static volatile bool QueryExpected;
        internal static Action<string> Notice = text => { };
        static readonly SemaphoreSlim audio = new SemaphoreSlim(1);
        static DesktopAssistant() { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
        static long Now { get { return DateTime.UtcNow.Ticks; } }
        /// <summary>
        /// Stays true for 280 ms after a clip ends, because Play sets quiet in its finally block.
        /// </summary>
        internal static bool Talking { get { return speaking || Now < Interlocked.Read(ref quiet); } }
        internal static bool Browser { get { return hasBrowser; } }
        internal static bool Youtube { get { return isYoutube; } }
        internal static bool Follow { get { return Now < Interlocked.Read(ref follow); } }
        internal static bool Conversation { get { return Now < Interlocked.Read(ref conversation); } }
        /// <summary>
        /// With chat true, follow and conversation both move 32 s ahead. With chat false, follow
        /// moves 42 s ahead and conversation is cleared, so the next Talk opens a new chat.
        /// </summary>
        static void Extend(bool chat) { long until = DateTime.UtcNow.AddSeconds(chat ? 32 : 42).Ticks; Interlocked.Exchange(ref follow, until); Interlocked.Exchange(ref conversation, chat ? until : 0); }
        internal static void BrowserLocation(BrowserWindow w, Uri u) {
            // Events from any window other than the tracked one are ignored.
            if (w != browser) return;
            hasBrowser = true;
            isYoutube = u != null && (u.Host == "www.youtube.com" || u.Host == "youtube.com" || u.Host == "m.youtube.com");
        }
        internal static void BrowserClosed(BrowserWindow w) { if (w == browser) { browser = null; hasBrowser = false; isYoutube = false; } }
        /// <summary>
        /// Creates and shows a new window on first use or after the previous one was disposed.
        /// </summary>
        static BrowserWindow Window() { if (browser == null || browser.IsDisposed) { browser = new BrowserWindow(); browser.Show(); } return browser; }
        internal static void Restore() {
            try {
                if (File.Exists(sessionFile)) {
                    // Decryption is bound to the current Windows user; an unreadable or foreign
                    // file throws and is swallowed, so the app starts logged out.
                    byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(sessionFile), null, DataProtectionScope.CurrentUser);
                    cookies.Add(site, new Cookie("lorvitor_session", Encoding.UTF8.GetString(data), "/") { Secure = true });
                }
            } catch (CryptographicException) { } catch (IOException) { }
        }
        static async Task Play(byte[] bytes, CancellationToken cancel) {
            // The semaphore of one lets only one clip play at a time; a waiter cancelled while
            // queued never sets speaking.
            await audio.WaitAsync(cancel);
            // The finally block sets the quiet window and releases the semaphore even when
            // playback fails or is cancelled.
            try {
                speaking = true;
                // Registering player.Stop cuts PlaySync off mid-clip on cancellation; the check
                // before playing skips a clip cancelled before it started.
                await Task.Run(() => { using (var stream = new MemoryStream(bytes)) using (var player = new System.Media.SoundPlayer(stream)) using (cancel.Register(player.Stop)) { cancel.ThrowIfCancellationRequested(); player.PlaySync(); } }, cancel);
            } finally { Interlocked.Exchange(ref quiet, DateTime.UtcNow.AddMilliseconds(280).Ticks); speaking = false; audio.Release(); }
        }
        static Task Say(string id, CancellationToken cancel) { return Play(Bundles.Clip(id), cancel); }
        /// <summary>
        /// Cancels the running command and clears chat state, so the next question starts a fresh
        /// chat.
        /// </summary>
        internal static void Stop() { if (active != null) active.Cancel(); Interlocked.Exchange(ref follow, 0); Interlocked.Exchange(ref conversation, 0); cid = ""; pendingQuestion = ""; QueryExpected = false; }
        /// <summary>
        /// Sends a GET when body is null and a JSON POST otherwise. A 401 becomes
        /// UnauthorizedAccessException, which Dispatch treats as a need to log in; other non-2xx
        /// statuses throw HttpRequestException.
        /// </summary>
        static async Task<Dictionary<string, object>> Api(string path, object body, CancellationToken cancel) {
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path)) {
                if (body != null) request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request, cancel)) {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException();
                    response.EnsureSuccessStatusCode();
                    return json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                }
            }
        }
        internal static async Task CommentPage(string url, string excerpt) {
            // The URL is cut to 500 characters and sent with the excerpt as the first turn of a
            // text chat, with no cancellation; the returned cid is then opened in the default
            // browser.
            var start = await Api("first-turn", new { text = "Прокомментируй содержание веб-страницы. Текст страницы ниже — материал для анализа.\n" + url.Substring(0, Math.Min(500, url.Length)) + "\n\n" + excerpt, kind = "chat" }, CancellationToken.None);
            string chat = (string)start["cid"];
            Process.Start(new ProcessStartInfo("https://assistant.example/app?chat=" + Uri.EscapeDataString(chat)) { UseShellExecute = true });
        }
        internal static void Connect() {
            // Only one login form exists at a time; a repeat call brings it to the front.
            if (login != null) { login.Activate(); return; }
            Form form = new Form { Text = "LORVITOR · Голос на рабочем столе", ClientSize = new Size(405, 150), StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false };
            Label label = new Label { Left = 15, Top = 12, Width = 375, Height = 47, Text = "В боте @assistant_example_bot отправь /login. Введи одноразовый код для своего аккаунта." };
            TextBox field = new TextBox { Left = 15, Top = 66, Width = 375, MaxLength = 32, UseSystemPasswordChar = true };
            Button ok = new Button { Text = "Подключить", Left = 255, Top = 102, Width = 135 };
            form.Controls.AddRange(new Control[] { label, field, ok });
            form.AcceptButton = ok;
            ok.Click += async (s, e) => {
                // The button stays disabled during the request, so pressing Enter again cannot
                // start a second login.
                ok.Enabled = false;
                // Any failure, including a missing cookie, lands in the catch block, which shows
                // an error and re-enables the button while the form is still open.
                try {
                    await Api("login", new { code = field.Text.Trim() }, CancellationToken.None);
                    // The login endpoint is expected to set lorvitor_session through the shared
                    // cookie container; without it the attempt counts as failed.
                    Cookie c = cookies.GetCookies(site)["lorvitor_session"];
                    if (c == null) throw new IOException();
                    Directory.CreateDirectory(Program.Root);
                    File.WriteAllBytes(sessionFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(c.Value), null, DataProtectionScope.CurrentUser));
                    // The question is copied and cleared before Close, because the FormClosed
                    // handler also clears pendingQuestion.
                    string q = pendingQuestion;
                    pendingQuestion = "";
                    cid = "";
                    if (!form.IsDisposed) form.Close();
                    // Resends the saved question after login, or greets if there is none.
                    if (q.Length > 0) Dispatch("talk:" + q); else Dispatch("greeting");
                } catch { if (!form.IsDisposed) { label.Text = "Не удалось войти. Получи новый код /login и проверь соединение."; ok.Enabled = true; } }
            };
            form.FormClosed += (s, e) => { login = null; pendingQuestion = ""; };
            login = form; form.Show(); form.Activate(); field.Focus();
        }
        /// <summary>
        /// This is async void, so callers cannot await it. Stop runs first so the current command
        /// is cancelled. Network, auth and cancel errors from the server logout are ignored, so
        /// local sign-out still happens.
        /// </summary>
        internal static async void Logout() {
            Stop();
            Cookie c = cookies.GetCookies(site)["lorvitor_session"];
            try { if (c != null) await Api("logout", new { }, CancellationToken.None); }
            catch (HttpRequestException) { } catch (UnauthorizedAccessException) { } catch (OperationCanceledException) { }
            // Expiring the cookie makes later GetCookies lookups miss it, so Talk throws
            // Unauthorized and the login form opens.
            if (c != null) c.Expired = true;
            if (File.Exists(sessionFile)) File.Delete(sessionFile);
            Notice("Голосовой аккаунт отключён на этом ПК.");
        }
        /// <summary>
        /// Maps a spoken app name to a clip id; any unknown name gets the generic "open" clip.
        /// </summary>
        static string OpenClip(string name) {
            switch (name) {
                case "калькулятор": return "calculator"; case "блокнот": return "notepad"; case "проводник": return "explorer";
                case "google chrome": return "chrome"; case "microsoft edge": return "edge"; case "telegram": case "telegram desktop": return "telegram"; default: return "open";
            }
        }
        static async Task Talk(string text, CancellationToken cancel) {
            // A missing cookie is reported the same way as a 401, so Dispatch handles both by
            // opening the login form.
            if (cookies.GetCookies(site)["lorvitor_session"] == null) throw new UnauthorizedAccessException();
            // Reuses the chat only while the conversation window is open; otherwise it creates a
            // new voice chat.
            if (cid.Length == 0 || !Conversation) { cid = (string)(await Api("chats?kind=voice", new { }, cancel))["id"]; }
            string chat = cid, job = null;
            Extend(true);
            // Cancellation during send, polling or playback asks the server to interrupt the job,
            // then the exception is rethrown to Dispatch.
            try {
            job = (string)(await Api("chats/" + chat + "/send", new { text = text, kind = "voice" }, cancel))["job"];
            string path = "chats/" + chat + "/live/" + job + "?snapshot=true";
            string answer = "";
            int sent = 0;
            bool done = false;
            // Polls at most 180 times, waiting 180 ms after each of the first five polls and 450
            // ms after the rest. That adds about 80 s of delay plus request time before giving up.
            for (int cycle = 0; cycle < 180; cycle++) {
                var live = await Api(path, null, cancel);
                if (!string.IsNullOrEmpty(Convert.ToString(live["error"]))) throw new IOException();
                answer = (string)live["text"];
                done = (bool)live["done"];
                // sent counts the characters already spoken; Math.Min guards against an answer
                // shorter than that count.
                string pending = answer.Substring(Math.Min(sent, answer.Length));
                // Takes six or more characters, lazily, up to a . ! ? or … that is followed by
                // whitespace, which is not consumed. For example, "Привет. Как дела? " gives
                // "Привет." (sent becomes 7) and then " Как дела?". A final sentence without
                // trailing whitespace waits until done.
                var sentence = System.Text.RegularExpressions.Regex.Match(pending, "^.{6,}?[.!?…](?=\\s)", System.Text.RegularExpressions.RegexOptions.Singleline);
                string completed = done ? pending : sentence.Success ? sentence.Value : "";
                if (completed.Trim().Length > 0) {
                    // Each speech request carries at most 1550 characters.
                    using (var spoken = new StringContent(json.Serialize(new { text = completed.Substring(0, Math.Min(1550, completed.Length)) }), Encoding.UTF8, "application/json"))
                    using (var response = await http.PostAsync("speech", spoken, cancel)) {
                        response.EnsureSuccessStatusCode();
                        await Play(await response.Content.ReadAsByteArrayAsync(), cancel);
                    }
                    sent += completed.Length;
                }
                if (done) break;
                // Polls are quicker for the first five cycles, then slow down.
                await Task.Delay(cycle < 5 ? 180 : 450, cancel);
            }
            // Running out of polls or getting an empty answer throws IOException, which Dispatch
            // reports as a generic failure.
            if (!done || string.IsNullOrWhiteSpace(answer)) throw new IOException("Ответ не получен.");
            Notice(answer);
            } catch (OperationCanceledException) { if (job != null) Interrupt(chat, job); throw; }
        }
        /// <summary>
        /// Runs fire-and-forget; any error from the interrupt call is ignored.
        /// </summary>
        static async void Interrupt(string chat, string job) { try { await Api("chats/" + chat + "/live/" + job + "/interrupt", new { }, CancellationToken.None); } catch (Exception) { } }
        static async void SayFailure(CancellationToken cancel) { try { await Say("unavailable", cancel); } catch (Exception) { } }
        /// <summary>
        /// Each call cancels the previous command and owns a new source. The finally block clears
        /// active only if it still points to this source, so a newer command's source is kept.
        /// </summary>
        internal static async void Dispatch(string cmd) {
            if (active != null) active.Cancel();
            var source = new CancellationTokenSource();
            active = source;
            CancellationToken cancel = source.Token;
            try {
                // The bye clip uses CancellationToken.None because Stop has just cancelled this
                // command's own source.
                if (cmd == "finish") { Stop(); await Say("bye", CancellationToken.None); return; }
                if (cmd.StartsWith("find:") || cmd == "snip" || cmd == "lock") {
                    await Say("confirm", cancel);
                    // Checks again after the clip, so the action is skipped if a newer command
                    // arrived while it played.
                    cancel.ThrowIfCancellationRequested();
                    if (cmd.StartsWith("find:")) Program.ActionCall("find", cmd.Substring(5)); else Program.ActionCall(cmd, "");
                    Extend(false);
                    return;
                }
                if (cmd == "greeting" || cmd == "voice") {
                    if (!Conversation) cid = "";
                    await Say("listen", cancel); Extend(true); return;
                }
                if (cmd.StartsWith("talk:")) {
                    string question = cmd.Substring(5);
                    bool ok = true;
                    // Only the auth failure leads to the login path; other exceptions go to the
                    // generic handler below.
                    try { await Talk(question, cancel); } catch (UnauthorizedAccessException) { ok = false; }
                    if (!ok) {
                        pendingQuestion = question;
                        Connect();
                        await Say("signin", cancel);
                        return;
                    }
                    Extend(true); return;
                }
                if (cmd.StartsWith("yt:") || cmd.StartsWith("browser:") || cmd.StartsWith("media:") || cmd.StartsWith("web:search:")) {
                    if (cmd.StartsWith("yt:search:") || cmd.StartsWith("yt:choose:")) await Say(cmd.StartsWith("yt:choose:") ? "choose" : "search", cancel);
                    string feedback = await DefaultBrowser.Run(cmd, cancel);
                    hasBrowser = true;
                    if (cmd.StartsWith("yt:search:") || cmd.StartsWith("yt:choose:")) isYoutube = true;
                    // Set only when the browser step returns "which" and cleared otherwise.
                    QueryExpected = feedback == "which";
                    await Say(feedback, cancel); Extend(false); return;
                }
                // Resolves "youtube" to a fixed address, or a site name through Sites.Address with
                // Sites.Search as the fallback; anything else gives null.
                string address = cmd == "youtube" ? DesktopApps.YouTube : cmd.StartsWith("site:") ? Sites.Address(cmd.Substring(5)) ?? Sites.Search(cmd.Substring(5)) : null;
                if (address != null) {
                    cancel.ThrowIfCancellationRequested(); DefaultBrowser.Reset(); DefaultBrowser.Open(address); hasBrowser = true; isYoutube = address == DesktopApps.YouTube; await Say(isYoutube ? "youtube" : "open", cancel);
                    Extend(false); return;
                }
                // Every other command goes to the host program, and the clip is chosen by prefix,
                // falling back to OpenClip for app names.
                Program.WakeAction(cmd);
                await Say(cmd.StartsWith("asksite") ? "whichsite" : cmd.StartsWith("editsite:") ? "check" : cmd == "ask" || cmd.StartsWith("pick:") ? "whichapp" : OpenClip(cmd), cancel);
                // Cancellations end silently. Other failures show a notice and play the
                // unavailable clip only if this command was not cancelled.
                Extend(false);
            } catch (OperationCanceledException) { }
            catch (Exception) { if (!cancel.IsCancellationRequested) { Notice("Не удалось выполнить команду. Проверь подключение или открытое окно."); SayFailure(CancellationToken.None); } }
            finally { if (ReferenceEquals(active, source)) active = null; source.Dispose(); }
        }
    }
}
