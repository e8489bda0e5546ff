/*
 * Turns microphone audio into assistant command strings. WakeListener runs a background thread
 * that records 16 kHz mono 16-bit PCM through the winmm waveIn API and hands each filled buffer to
 * WakeDecoder.Feed, passing any non-null result to its action callback. WakeDecoder first runs a
 * grammar-limited Vosk recognizer to spot a short phrase and keeps the last 16 seconds of audio in
 * a ring buffer. When a phrase ends, it re-transcribes that whole utterance with an unrestricted
 * recognizer to get the spoken target. Timestamps carry context between utterances, so after a
 * greeting or an unanswered question the next phrase is accepted without the name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace IxroRia {
    /// <summary>
    /// Owns one native model and one grammar recognizer. Feed changes the ring buffer and timing
    /// fields without locking, so it is called from one thread, as the capture loop does.
    /// </summary>
    internal sealed class WakeDecoder : IDisposable {
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern void vosk_set_log_level(int level);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr vosk_model_new(byte[] path);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern void vosk_model_free(IntPtr model);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr vosk_recognizer_new_grm(IntPtr model, float rate, byte[] grammar);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr vosk_recognizer_new(IntPtr model, float rate);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr vosk_recognizer_final_result(IntPtr rec);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern void vosk_recognizer_set_words(IntPtr rec, int value);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern int vosk_recognizer_accept_waveform(IntPtr rec, byte[] bytes, int count);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr vosk_recognizer_result(IntPtr rec);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern void vosk_recognizer_free(IntPtr rec);
        [DllImport("libvosk", CallingConvention = CallingConvention.Cdecl)]
        static extern void vosk_recognizer_reset(IntPtr rec);
        /// <summary>
        /// Static, so the library is loaded once per process and later instances skip loading; it
        /// is loaded by full path before any libvosk call is made.
        /// </summary>
        static IntPtr library;
        IntPtr model;
        IntPtr rec;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Maps spoken app names to the value Feed returns for them; keys made only of lowercase
        /// Cyrillic letters and spaces are also added to the grammar.
        /// </summary>
        readonly Dictionary<string, string> names = DesktopApps.SpeechNames();
        static readonly string[] verbs = new[] {"открой", "открыть", "запусти", "запустить", "включи"};
        /// <summary>
        /// Until this instant the next final result is accepted without the name; it is set for 8
        /// seconds after a bare greeting and cleared by every final result.
        /// </summary>
        DateTime armedUntil = DateTime.MinValue;
        /// <summary>
        /// Window of 12 seconds after an unresolved request, during which the next phrase is taken
        /// as the missing target; askingSite records that the target is a site.
        /// </summary>
        DateTime nameUntil = DateTime.MinValue;
        bool askingSite;
        /// <summary>
        /// end is the next write offset in recent; filled counts bytes received since the last
        /// final result, capped at the buffer length.
        /// </summary>
        int end, filled;
        /// <summary>
        /// Set while the assistant is talking, so the recognizer is reset before fresh audio is
        /// fed.
        /// </summary>
        bool muted;
        /// <summary>
        /// 16 seconds of 16 kHz 16-bit mono audio: 16000 × 2 × 16 = 512000 bytes, used as a ring
        /// buffer.
        /// </summary>
        readonly byte[] recent = new byte[16000 * 2 * 16];
        readonly Action<string> trace;

        /// <summary>
        /// Extracts the model if needed, loads the native library, builds the phrase list and
        /// creates the grammar recognizer; if creation fails, it frees what was made and rethrows.
        /// </summary>
        public WakeDecoder(string root, Action<string> trace = null) {
            this.trace = trace;
            var prepared = Prepare(root);
            if (library == IntPtr.Zero) {
                library = LoadLibraryEx(Path.Combine(prepared, "libvosk.dll"), IntPtr.Zero, 0x0900);
                if (library == IntPtr.Zero) throw new IOException("Не удалось загрузить распознавание речи Windows x64.");
            }
            vosk_set_log_level(-1);
            // The grammar limits the first pass to these phrases, plus [unk] for anything else;
            // the full wording is recovered later by Dictate.
            var grammar = new List<string> {
                "[unk]", "нокс", "нокс начни разговор", "назад", "отмена",
                "сайт точка ком", "точка ру", "точка эр эф", "нокс расскажи", "нокс скажи", "нокс почему", "нокс привет", "нокс найди ролики", "найди видео", "открой ролики про",
                "выбери самый интересный", "покажи второй ролик", "поставь на паузу", "продолжи", "закончили"
            };
            // Each verb yields four entries, so five verbs add twenty phrases.
            foreach (var verb in verbs) {
                grammar.Add("нокс " + verb + " приложение");
                grammar.Add("нокс " + verb + " программу");
                grammar.Add("нокс " + verb + " сайт");
                grammar.Add("нокс " + verb);
            }
            grammar.AddRange(new[] {"нокс найди файл", "нокс поищи документ", "нокс сделай снимок экрана", "нокс сделай скриншот", "нокс заблокируй компьютер", "нокс поставь на паузу", "нокс сними с паузы", "нокс перемотай вперёд на десять секунд", "нокс перемотай вперёд на тридцать секунд", "нокс отмотай назад на минуту", "нокс найди в интернете"});
            // Other keys can still match later through the dictation pass.
            foreach (var key in names.Keys) if (Regex.IsMatch(key, "^[а-я ]+$")) {grammar.Add(key);grammar.Add("открой " + key);grammar.Add("приложение " + key);grammar.Add("сайт " + key);}
            try {
                model = vosk_model_new(Utf8(Path.Combine(prepared, "model")));
                if (model == IntPtr.Zero) throw new IOException("Не удалось открыть русскую модель речи.");
                // The grammar is passed as a NUL-terminated UTF-8 JSON array.
                rec = vosk_recognizer_new_grm(model, 16000f, Utf8(json.Serialize(grammar)));
                if (rec == IntPtr.Zero) throw new IOException("Не удалось запустить распознавание речи.");
                // Word-level output is needed: Feed reads the result array for per-word confidence
                // and returns null when it is missing.
                vosk_recognizer_set_words(rec, 1);
            } catch {
                // Dispose skips zero handles, so a half-built instance is cleaned up.
                Dispose();
                throw;
            }
        }
        /// <summary>
        /// Native calls take NUL-terminated UTF-8 bytes, so the terminator is appended before
        /// encoding.
        /// </summary>
        static byte[] Utf8(string s) {return Encoding.UTF8.GetBytes(s + "\0");}

        /// <summary>
        /// Returns the folder holding libvosk.dll and the model, extracting the embedded zip only
        /// when that folder is missing. Extraction goes into a uniquely named work folder that is
        /// then moved into place. If the move fails but the destination now exists, as when another
        /// process finished first, that folder is used. The finally block removes any leftover work
        /// folder.
        /// </summary>
        static string Prepare(string root) {
            var destination = Path.Combine(root, "speech-ru-022-v1");
            if (Directory.Exists(destination)) return destination;
            Directory.CreateDirectory(root);
            var work = Path.Combine(root, "speech-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try {
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("lorvitor.speech")) using (var zip = new ZipArchive(source, ZipArchiveMode.Read)) zip.ExtractToDirectory(work);
                try { Directory.Move(work, destination); }
                catch (IOException) { if (!Directory.Exists(destination)) throw; }
            }
            finally { if (Directory.Exists(work)) Directory.Delete(work, true); }
            return destination;
        }

        /// <summary>
        /// Scans the native string byte by byte up to its NUL to find its length, copies it, and
        /// parses the UTF-8 JSON into a dictionary.
        /// </summary>
        Dictionary<string, object> Result(IntPtr result) {
            var length = 0;
            while (Marshal.ReadByte(result, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(result, bytes, 0, length);
            return json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
        }

        /// <summary>
        /// Transcribes a saved utterance with a throwaway recognizer that has no grammar, so any
        /// words come out, not only listed phrases. It returns empty text if that recognizer cannot
        /// be created, and always frees it.
        /// </summary>
        string Dictate(byte[] utterance) {
            var temporary = vosk_recognizer_new(model, 16000f);
            if (temporary == IntPtr.Zero) return "";
            try {
                vosk_recognizer_accept_waveform(temporary, utterance, utterance.Length);
                object value;
                var text = Result(vosk_recognizer_final_result(temporary)).TryGetValue("text", out value) ? Convert.ToString(value) : "";
                if (trace != null) trace("dictation: " + text);
                return text;
            } finally {vosk_recognizer_free(temporary);}
        }

        /// <summary>
        /// Returns null until the grammar recognizer finishes a phrase that passes the checks
        /// below. It then returns a command string such as voice, greeting, find:, snip, lock, a
        /// media command, talk:, site: or an app name, or asksite, pick: or ask when the target is
        /// still unknown.
        /// </summary>
        public string Feed(byte[] pcm, int count) {
            // While the assistant speaks, its audio is dropped and the utterance length is cleared
            // so that speech is not reused.
            if (DesktopAssistant.Talking) {muted = true; filled = 0; return null;}
            if (muted) {vosk_recognizer_reset(rec); muted = false;}
            // Writes the chunk into the ring, wrapping at the end: with end at 511000 and count
            // 1600, 1000 bytes go to the tail and 600 to the start, and end becomes 600.
            var firstPart = Math.Min(count, recent.Length - end);
            System.Buffer.BlockCopy(pcm, 0, recent, end, firstPart);
            System.Buffer.BlockCopy(pcm, firstPart, recent, 0, count - firstPart);
            end = (end + count) % recent.Length;
            filled = Math.Min(recent.Length, filled + count);
            // A return of 1 means the recognizer closed a phrase; anything else keeps
            // accumulating.
            if (vosk_recognizer_accept_waveform(rec, pcm, count) != 1) return null;
            // The utterance covers all audio since the previous final result, at most 16 seconds.
            var utteranceBytes = filled;
            filled = 0;
            var result = Result(vosk_recognizer_result(rec));
            object value, words;
            if (!result.TryGetValue("text", out value) || !result.TryGetValue("result", out words)) return null;
            var text = value as string ?? "";
            if (trace != null) trace(text);
            var armed = DateTime.UtcNow < armedUntil;
            // The armed state is used up by this result, whatever it turns out to be.
            armedUntil = DateTime.MinValue;
            // A name word below 0.78 confidence anywhere in the phrase rejects the whole result.
            foreach (var word in (System.Collections.IEnumerable)words) {
                var item = (Dictionary<string, object>)word;
                if ((string)item["word"] == "нокс" && Convert.ToDouble(item["conf"]) < 0.78) return null;
            }
            // The leading name plus its space is 5 characters; the bare name leaves empty text.
            var address = text.StartsWith("нокс ", StringComparison.Ordinal) || text == "нокс";
            if (address) text = text == "нокс" ? "" : text.Substring(5);
            var pending = DateTime.UtcNow < nameUntil;
            // Without the name, the greeting window, a pending question or follow mode, the phrase
            // is ignored.
            if (!armed && !address && !pending && !DesktopAssistant.Follow) return null;
            nameUntil = DateTime.MinValue;
            // Cancel words end a pending question, since nameUntil was already cleared above.
            if (text == "отмена" || text == "назад") return null;
            if (text == "начни разговор" && (armed || address)) return "voice";
            var verb = Regex.Match(text, @"^(?:открой|открыть|запусти|запустить|включи)(?:\s+|$)");
            // With no verb, verb.Length is 0 and arguments is the whole text.
            var arguments = text.Substring(verb.Length);
            // The site flag comes from a pending site question, a leading сайт, or text that looks
            // like an address.
            var website = (pending && askingSite) || Regex.IsMatch(arguments, @"^сайт(?:\s|$)") || Sites.LooksLikeAddress(arguments);
            askingSite = false;
            // target is the grammar text minus the verb and one leading kind word; it is used
            // later for name lookups.
            var target = Regex.Replace(arguments, @"^(?:приложение|программу|сайт)(?:\s+|$)", "").Trim();
            var utterance = new byte[utteranceBytes];
            // Copies the utterance back out of the ring: with end 600 and 3200 bytes, start is 600
            // − 3200 + 512000 = 509400, so 2600 bytes come from the tail and 600 from the start.
            var start = (end - utteranceBytes + recent.Length) % recent.Length;
            var first = Math.Min(utteranceBytes, recent.Length - start);
            Buffer.BlockCopy(recent, start, utterance, 0, first);
            Buffer.BlockCopy(recent, 0, utterance, first, utteranceBytes - first);
            // Dictation recovers words the grammar cannot hold, such as file queries or arbitrary
            // site names.
            var fullText = Dictate(utterance);
            // Removes a leading name, including listed misheard forms, with any spaces or
            // punctuation after it.
            var afterName = Regex.Replace(fullText, @"^(?:эй\s+)?(?:нокс|нокc|ногс|нок с|нокса|ноксик|но кс)\b[\s,.]*", "").Trim();
            // The name alone or with a greeting arms the decoder for 8 seconds, so the next phrase
            // needs no name.
            if (address) {
                if (afterName == "" || afterName == "привет" || afterName == "привет нокс") {
                    armedUntil = DateTime.UtcNow.AddSeconds(8);
                    return "greeting";
                }
            }
            // File search, screenshot and lock need direct address, the armed state or
            // conversation mode.
            if (address || armed || DesktopAssistant.Conversation) {
                var find = Regex.Match(afterName, @"^(?:найди|найти|поищи|отыщи)\s+(?:файл[аы]?|документ[аы]?)\s+(.+)$");
                if (find.Success) {
                    var query = find.Groups[1].Value.Trim();
                    // Queries longer than 180 characters fall through to the later checks.
                    if (query.Length <= 180) return "find:" + query;
                }
                if (Regex.IsMatch(afterName, @"^(?:сделай|сделать) (?:снимок экрана|скриншот)$")) return "snip";
                if (Regex.IsMatch(afterName, @"^(?:заблокируй|заблокировать) (?:экран|компьютер|пк)$")) return "lock";
            }
            var media = MediaCommands.Parse(afterName, DesktopAssistant.Browser, DesktopAssistant.Youtube);
            // When a query is expected in follow mode, unnamed speech is retried as a video search
            // phrase.
            if (media == null && DesktopAssistant.QueryExpected && DesktopAssistant.Follow && !address && afterName.Length > 0) media = MediaCommands.Parse("найди видео про " + afterName, true, true);
            if (media != null && (armed || address || DesktopAssistant.Follow)) return media;
            if (!armed && !address && !pending && !DesktopAssistant.Conversation) return null;

            // Unlike the grammar check, this verb search accepts one more form and may match
            // mid-sentence.
            var phrase = Regex.Match(fullText, @"(?:^|\s)(?:открой|открою|открыть|запустить|запусти|включи)(?:\s+|$)");
            // Speech without an open verb becomes free talk, unless a target is pending or the
            // grammar heard a verb outside conversation mode.
            if (!phrase.Success && !pending && afterName.Length > 0 && (!verb.Success || DesktopAssistant.Conversation)) return "talk:" + afterName;
            // The dictated target is the text after the verb, or the whole text while a question
            // is pending.
            var rawTarget = phrase.Success ? fullText.Substring(phrase.Index + phrase.Length) : pending ? fullText : "";
            website = website || Regex.IsMatch(rawTarget, @"^сайт(?:\s|$)") || Sites.LooksLikeAddress(rawTarget);
            var cleanTarget = Regex.Replace(rawTarget, @"^(?:приложение|программу|сайте?)(?:\s+|$)", "").Trim();
            // If the grammar heard an address but dictation gives a plain name, spoken dots are
            // joined, so x точкой y becomes x.y.
            if (website && Sites.LooksLikeAddress(arguments) && cleanTarget.Length > 0 && !Sites.LooksLikeAddress(cleanTarget)) return "editsite:" + Regex.Replace(cleanTarget, @"\s+точк(?:ой|у|е)\s+", ".");
            if (website && Sites.Address(cleanTarget) == DesktopApps.YouTube) return "site:youtube";
            if (website && cleanTarget.Length > 0) return "site:" + cleanTarget;
            string known;
            if (website && names.TryGetValue(target, out known) && known == "youtube") return "site:youtube";
            // App lookup order: exact spoken name, then a resolvable app, then an address, then a
            // grammar name when dictation is empty or overlaps it.
            if (!website) {
                if (names.TryGetValue(cleanTarget, out known)) return known;
                if (cleanTarget.Length > 0 && DesktopApps.Resolve(cleanTarget) != null) return cleanTarget;
                if (cleanTarget.Length > 0 && Sites.Address(cleanTarget) != null) return "site:" + cleanTarget;
                if (names.TryGetValue(target, out known) && (cleanTarget.Length == 0 || cleanTarget.Contains(target) || target.Contains(cleanTarget))) return known;
            }
            // Nothing matched: open a 12-second window so the next phrase answers the question,
            // remembering whether it was about a site.
            askingSite = website;
            nameUntil = DateTime.UtcNow.AddSeconds(12);
            return website ? "asksite" : cleanTarget.Length > 0 ? "pick:" + cleanTarget : "ask";
        }

        /// <summary>
        /// Frees the recognizer before the model and zeroes both handles, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose() {
            if (rec != IntPtr.Zero) {vosk_recognizer_free(rec); rec = IntPtr.Zero;}
            if (model != IntPtr.Zero) {vosk_model_free(model); model = IntPtr.Zero;}
        }
    }

    /// <summary>
    /// Construction starts the capture thread at once; Dispose stops it and waits for it.
    /// </summary>
    internal sealed class WakeListener : IDisposable {
        /// <summary>
        /// Named event kept set while capture runs, so other processes can test it with IsReady.
        /// </summary>
        internal const string ReadyName = @"Local\LORVITOR.Wake.Ready";
        [DllImport("winmm")] static extern int waveInOpen(out IntPtr device, uint id, ref WaveFormat fmt, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm")] static extern int waveInPrepareHeader(IntPtr device, IntPtr header, int size);
        [DllImport("winmm")] static extern int waveInUnprepareHeader(IntPtr device, IntPtr header, int size);
        [DllImport("winmm")] static extern int waveInAddBuffer(IntPtr device, IntPtr header, int size);
        [DllImport("winmm")] static extern int waveInStart(IntPtr device);
        [DllImport("winmm")] static extern int waveInReset(IntPtr device);
        [DllImport("winmm")] static extern int waveInClose(IntPtr device);
        /// <summary>
        /// Any nonzero winmm result ends capture, with a message reported through status.
        /// </summary>
        static void Check(int result) {
            if (result != 0) throw new IOException("Микрофон недоступен (" + result + "). Проверьте устройство ввода и доступ к микрофону для классических приложений.");
        }
        readonly Thread thread;
        /// <summary>
        /// Ends the wait loop and suppresses the error status for exceptions raised during
        /// shutdown.
        /// </summary>
        readonly ManualResetEvent stopping = new ManualResetEvent(false);
        public WakeListener(string root, Action<string> action, Action<string> status) {
            thread = new Thread(() => {
                // The decoder is built on the thread, so model extraction and loading run there,
                // and their errors reach status rather than the caller.
                try {using (var decoder = new WakeDecoder(root)) Capture(decoder, action, status);}
                catch (Exception exception) {if (!stopping.WaitOne(0)) status(exception.Message);}
            }) {IsBackground = true, Name = "LORVITOR local wake listener"};
            thread.Start();
        }
        /// <summary>
        /// Packed to 2 bytes so the 2+2+4+4+2+2+2 = 18-byte layout matches the native wave format
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)] struct WaveFormat {
            public ushort format, channels;
            public uint rate, bytesPerSecond;
            public ushort align, bits, extra;
        }
        /// <summary>
        /// Mirrors the native wave header; flags is read back to see which buffers the driver has
        /// filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct WaveHeader {
            public IntPtr data; public uint length, recorded; public UIntPtr user; public uint flags, loops; public IntPtr next; public UIntPtr reserved;
        }
        void Capture(WakeDecoder decoder, Action<string> action, Action<string> status) {
            using (var callback = new AutoResetEvent(false))
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, ReadyName)) {
                IntPtr device;
                // bytesPerSecond = 16000 × 2 = 32000 and align = 2 for one 16-bit channel; the
                // decoder assumes this 16 kHz rate.
                var format = new WaveFormat {format = 1, channels = 1, rate = 16000, bytesPerSecond = 32000, align = 2, bits = 16};
                Check(waveInOpen(out device, 0xffffffff, ref format, callback.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, 0x050000));
                // 12 buffers of 1600 bytes, each 800 samples or 50 ms, so up to 600 ms of audio
                // can be queued.
                const int count = 12;
                var headers = new IntPtr[count];
                var buffers = new IntPtr[count];
                var prepared = new bool[count];
                var headerSize = Marshal.SizeOf(typeof(WaveHeader));
                // One managed buffer is reused for every chunk; Feed copies what it keeps into its
                // ring before the next chunk overwrites it.
                var pcm = new byte[1600];
                try {
                    // prepared marks which headers must be unprepared if setup fails partway
                    // through.
                    for (var index = 0; index < count; index++) {
                        buffers[index] = Marshal.AllocHGlobal(1600);
                        headers[index] = Marshal.AllocHGlobal(headerSize);
                        Marshal.StructureToPtr(new WaveHeader {data = buffers[index], length = 1600}, headers[index], false);
                        Check(waveInPrepareHeader(device, headers[index], headerSize));
                        prepared[index] = true;
                        Check(waveInAddBuffer(device, headers[index], headerSize));
                    }
                    Check(waveInStart(device));
                    ready.Set();
                    // A null status signals that listening has started.
                    status(null);
                    var next = 0;
                    var waits = new WaitHandle[] {stopping, callback};
                    var lastEvent = DateTime.MinValue;
                    // Index 1 is the driver's callback event; index 0, stopping, ends the loop.
                    while (WaitHandle.WaitAny(waits) == 1) {
                        // Scanning starts at next and stops at the first header whose flag bit 1
                        // is still clear, looking at no more than count headers per wake-up.
                        for (var scan = 0; scan < count && !stopping.WaitOne(0); scan++) {
                            var done = (WaveHeader)Marshal.PtrToStructure(headers[next], typeof(WaveHeader));
                            if ((done.flags & 1) == 0) break;
                            var amount = (int)Math.Min(done.recorded, 1600);
                            if (amount > 0) Marshal.Copy(buffers[next], pcm, 0, amount);
                            // The buffer goes back to the driver right after copying and before
                            // decoding, so recording continues while Feed works.
                            Check(waveInAddBuffer(device, headers[next], headerSize));
                            next = (next + 1) % count;
                            var text = amount > 0 ? decoder.Feed(pcm, amount) : null;
                            // Commands arriving within 1.3 seconds of the previous one are
                            // dropped.
                            if (text != null && (DateTime.UtcNow - lastEvent).TotalSeconds > 1.3) {lastEvent = DateTime.UtcNow; action(text);}
                        }
                    }
                } finally {
                    // Cleared first, so IsReady reports false as soon as capture ends.
                    ready.Reset();
                    // Reset hands queued buffers back before they are unprepared and freed.
                    waveInReset(device);
                    for (var index = 0; index < count; index++) {
                        if (prepared[index]) waveInUnprepareHeader(device, headers[index], headerSize);
                        if (headers[index] != IntPtr.Zero) Marshal.FreeHGlobal(headers[index]);
                        if (buffers[index] != IntPtr.Zero) Marshal.FreeHGlobal(buffers[index]);
                    }
                    waveInClose(device);
                }
            }
        }
        public void Dispose() {stopping.Set(); thread.Join(); stopping.Dispose();}
        /// <summary>
        /// A missing event means no capture loop exists; otherwise this reports whether it is
        /// currently set.
        /// </summary>
        internal static bool IsReady() {
            try {using (var ready = EventWaitHandle.OpenExisting(ReadyName)) return ready.WaitOne(0);}
            catch (WaitHandleCannotBeOpenedException) {return false;}
        }
    }
}
