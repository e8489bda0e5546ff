/*
 * Turns spoken or typed Russian phrases into actions. Sites makes an http or https URL from a
 * brand name, a dictated address with spoken dots, or a typed address, and falls back to a Google
 * search URL; it also keeps one modeless window for entering an address. MediaCommands turns an
 * utterance into a command string such as "media:seek:-10", "browser:back", "yt:index:3" or
 * "yt:search:котов", or null when nothing matches. Parse normalizes the text and tries seeking
 * first, then general commands, then browser commands when the browser flag is set. YouTube
 * commands are tried only when the youtube flag is set, YouTube is mentioned, or the phrase asks
 * for a video.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace IxroRia
{
    internal static class Sites
    {
        static readonly Dictionary<string, string> brands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"ютуб","www.youtube.com"},{"ютюб","www.youtube.com"},{"youtube","www.youtube.com"},{"туб","www.youtube.com"},
            {"википедия","ru.wikipedia.org"},{"википедию","ru.wikipedia.org"},{"вики","ru.wikipedia.org"},{"яндекс","ya.ru"},
            {"гугл","www.google.com"},{"гитхаб","github.com"},{"гит хаб","github.com"},{"хабр","habr.com"},{"хабер","habr.com"},
            {"вконтакте","vk.com"},{"в контакте","vk.com"},{"вк","vk.com"},{"твич","twitch.tv"}
        };
        /// <summary>
        /// Applied to each label of a dictated address after it is split on the spoken dot, so
        /// "хабр точка ком" becomes "habr.com".
        /// </summary>
        static readonly Dictionary<string, string> labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"хабр","habr"},{"хабер","habr"},{"ютуб","youtube"},{"ютюб","youtube"},{"яндекс","yandex"},{"гитхаб","github"},
            {"экзампл","example"},{"экземпл","example"},{"гугл","google"},{"нокс","lorvitor"},{"ком","com"},{"кам","com"},
            {"ру","ru"},{"эр эф","рф"},{"орг","org"},{"нет","net"},{"ио","io"},{"дев","dev"},{"апп","app"}
        };
        internal static bool LooksLikeAddress(string words)
        {
            // "example.com" matches, but "конец." does not, because a trailing dot has no letter
            // or digit after it.
            return Regex.IsMatch(words, @"\.(?=[\p{L}\p{N}])|\s(?:точка|дот|dot)\s|^https?://", RegexOptions.IgnoreCase);
        }
        internal static string Address(string words)
        {
            // Recognizers often add end punctuation, so "habr.com." is reduced to "habr.com".
            string x = words.Trim().TrimEnd('.', '!', '?');
            if (x.Length == 0 || x.Length > 500 || Regex.IsMatch(x, @"[\x00-\x1f\\]")) return null;
            string mapped;
            if (brands.TryGetValue(x, out mapped)) return "https://" + mapped + "/";
            // Any explicit scheme other than http or https is refused; a host followed by a port
            // number is not taken for a scheme.
            if (Regex.IsMatch(x, @"^[a-z][a-z0-9+.-]*:(?!\d+(?:[/?#]|$))", RegexOptions.IgnoreCase) && !Regex.IsMatch(x, @"^https?://", RegexOptions.IgnoreCase)) return null;
            bool spoken = Regex.IsMatch(x, @"\s(?:точка|дот|dot)\s", RegexOptions.IgnoreCase);
            if (spoken)
            {
                // Spoken hyphens are joined before splitting: "мой дефис сайт точка ру" becomes
                // "мой-сайт точка ру", then the labels "мой-сайт" and "ru", giving "мой-сайт.ru".
                x = Regex.Replace(x, @"\s+(?:дефис|тире)\s+", "-", RegexOptions.IgnoreCase);
                string[] processed = Regex.Split(x, @"\s+(?:точка|дот|dot)\s+", RegexOptions.IgnoreCase);
                for (int i = 0; i < processed.Length; i++) if (labels.TryGetValue(processed[i], out mapped)) processed[i] = mapped;
                x = string.Join(".", processed);
            }
            // A space left here means part of the phrase was not converted; "@" and a leading "//"
            // are refused too.
            if (x.Contains(" ") || x.StartsWith("//") || x.Contains("@") || !LooksLikeAddress(x)) return null;
            Uri uri;
            if (!Uri.TryCreate(x.Contains("://") ? x : "https://" + x, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http") || uri.UserInfo.Length != 0 || !uri.Host.Contains(".") || (uri.HostNameType != UriHostNameType.Dns && uri.HostNameType != UriHostNameType.IPv4))
                return null;
            // Only the check matters: GetAscii throws ArgumentException for a host that is not a
            // valid IDN name, and its result is discarded.
            try { new System.Globalization.IdnMapping().GetAscii(uri.Host); }
            catch (ArgumentException) { return null; }
            return uri.AbsoluteUri;
        }
        internal static string Search(string name) { return "https://www.google.com/search?q=" + Uri.EscapeDataString(name.Trim()); }
        /// <summary>
        /// Non-null only while the prompt window is open, which keeps it to one window at a time.
        /// </summary>
        static Form prompt;
        internal static void ClosePrompt() { if (prompt != null) prompt.Close(); }
        /// <summary>
        /// If the window is already open it is only activated and suggested is ignored. A non-empty
        /// suggestion changes the label to ask the user to check the heard address.
        /// </summary>
        internal static void Ask(string suggested = "")
        {
            if (prompt != null) { prompt.Activate(); return; }
            Form f = new Form { Text = "Нокс · Открыть сайт", ClientSize = new Size(390, 105), StartPosition = FormStartPosition.CenterScreen };
            Label l = new Label { Text = "Назови адрес сайта или введи его здесь.", Left = 12, Top = 10, Width = 360 };
            TextBox b = new TextBox { Left = 12, Top = 35, Width = 365, MaxLength = 500, Text = suggested };
            if (suggested.Length > 0) l.Text = "Проверь, правильно ли я услышал адрес.";
            Button o = new Button { Text = "Открыть", Top = 68, Left = 272, Width = 105 };
            o.Click += delegate {
                string words = b.Text.Trim(); if (words.Length == 0) return;
                // An address that fails Address is searched instead. If opening throws, the
                // message is shown in the label and the window stays open.
                try { DesktopApps.OpenTarget(Address(words) ?? Search(words)); f.Close(); }
                catch (Exception ex) { l.Text = ex.Message; }
            };
            f.Controls.AddRange(new Control[] { l, b, o }); f.AcceptButton = o;
            // Cleared on close so the next Ask builds a new window.
            f.FormClosed += delegate { prompt = null; };
            prompt = f; f.Show(); f.Activate(); b.Focus();
        }
    }
    internal static class MediaCommands
    {
        /// <summary>
        /// Ordinal stems from first to tenth; position plus one is the video index, and the first
        /// stem found in the phrase wins.
        /// </summary>
        static readonly string[] numbers = { "перв", "втор", "трет", "четв", "пят", "шест", "седьм", "восьм", "девят", "десят" };
        /// <summary>
        /// Returns digits as they are, or Russian number words from 0 to 59, and -1 for anything
        /// else. "двадцать две" becomes "двадцать два", so tens is 20 and ones is 2, giving 22.
        /// "двадцать десять" gives -1 because ones must be 1 to 9.
        /// </summary>
        static int Number(string s)
        {
            int n;
            if (int.TryParse(s, out n)) return n;
            string[] small = { "ноль", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять", "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
            // Maps feminine forms so "одна минута" and "две секунды" parse; whole words only, so
            // "двенадцать" stays as it is.
            s = Regex.Replace(Regex.Replace(s, @"\bодн[уа]\b", "один"), @"\bдве\b", "два");
            string[] parts = s.Split(new char[] { ' ' });
            // Only the first word can be a tens word; any other phrase must be a single word from
            // small.
            int tens = parts[0] == "двадцать" ? 20 : parts[0] == "тридцать" ? 30 : parts[0] == "сорок" ? 40 : parts[0] == "пятьдесят" ? 50 : 0;
            if (tens == 0) return Array.IndexOf(small, s);
            if (parts.Length == 1) return tens;
            int ones = Array.IndexOf(small, parts[1]);
            return parts.Length == 2 && ones > 0 && ones < 10 ? tens + ones : -1;
        }
        static string Seek(string s)
        {
            // Clock form: "перемотай на 1:30" gives "media:at:90". Minutes take up to three digits
            // and seconds 00 to 59.
            Match m = Regex.Match(s, @"^(?:перейди|перемотай|поставь) (?:видео |ролик )?(?:на |к )?(\d{1,3}):([0-5]\d)$");
            if (m.Success) return "media:at:" + (int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value));
            m = Regex.Match(s, @"^(?:перейди (?:на |к )?|перемотай на (?:отметку|время) )(?:(.*?) минут[ауы]?\s*)?(?:(.*?) секунд[ауы]?)?$");
            // Both groups are optional in the pattern, so at least one must have matched.
            if (m.Success && (m.Groups[1].Success || m.Groups[2].Success))
            {
                int minutes = m.Groups[1].Success ? Number(m.Groups[1].Value) : 0;
                int seconds = m.Groups[2].Success ? Number(m.Groups[2].Value) : 0;
                // Number returns -1 for words it cannot read, and that fails these range checks.
                if (minutes >= 0 && minutes < 1440 && seconds >= 0 && seconds < 60) return "media:at:" + (minutes * 60 + seconds);
            }
            if (!Regex.IsMatch(s, @"^(?:перемотай|промотай|отмотай|мотни|назад на |вперед на |пропусти )")) return null;
            // Backward when "назад" appears anywhere or the verb is "отмотай"; all other verbs
            // seek forward.
            bool backward = s.Contains("назад") || s.StartsWith("отмотай");
            // Removes verbs and fillers so only the amount is left: "отмотай на тридцать секунд"
            // leaves "тридцать секунд".
            string amount = Regex.Replace(s, @"\b(?:перемотай|промотай|отмотай|мотни|пропусти|назад|вперед|ролик|видео|на)\b", " ");
            amount = Regex.Replace(amount, @"\s+", " ").Trim();
            // A bare verb such as "промотай" seeks 10 seconds.
            if (amount.Length == 0) return "media:seek:" + (backward ? "-10" : "10");
            int direct = Number(amount);
            // A number with no unit counts as seconds, from 1 to 300.
            if (direct > 0 && direct <= 300) return "media:seek:" + (direct * (backward ? -1 : 1));
            // "назад на две минуты" leaves "две минуты". Number fails on the whole phrase, this
            // pattern gives count 2 and unit 60, and the result is "media:seek:-120". With no
            // count the default is 1.
            Match match = Regex.Match(amount, @"^(?:(\d{1,4}|[а-я]+(?: [а-я]+)?) )?(секунд[аыу]?|минут[аыу]?|час(?:а|ов)?)$");
            if (!match.Success) return null;
            int count = match.Groups[1].Success ? Number(match.Groups[1].Value) : 1;
            int unit = match.Groups[2].Value.StartsWith("мин") ? 60 : match.Groups[2].Value.StartsWith("час") ? 3600 : 1;
            // Limits the jump to one day: at most 86400 seconds, 1440 minutes or 24 hours.
            if (count < 1 || count > 86400 / unit) return null;
            return "media:seek:" + (count * unit * (backward ? -1 : 1));
        }
        public static string Parse(string spoken, bool browser, bool youtube)
        {
            // Lowercased, with end punctuation trimmed and ё folded to е, so the patterns below
            // only need е.
            string x = spoken.ToLowerInvariant().Trim(' ', '.', ',', '!', '?').Replace('ё', 'е');
            // "открой ютуб и найди котов" becomes "найди котов". The lookahead keeps the following
            // verb.
            x = Regex.Replace(x, @"^(?:открой|запусти|включи) (?:ютуб|ютюб|youtube)[, ]+(?:и|затем|потом) (?=найди|поищи|открой|включи|покажи)", "");
            x = Regex.Replace(x, @"^(?:пожалуйста|давай|теперь|тогда)[ ,]+", "");
            // Seeking is tried before everything else, whatever the flags.
            string seek = Seek(x); if (seek != null) return seek;
            if (Regex.IsMatch(x, @"^(?:пауза|поставь(?: видео| ролик| музыку)? на паузу|останови (?:видео|ролик|воспроизведение))$")) return "yt:pause";
            if (Regex.IsMatch(x, @"^(?:сними с паузы|возобнови(?: воспроизведение)?|продолжи (?:видео|ролик|воспроизведение))$")) return "yt:play";
            // An explicit request to search the web becomes a web search even without the browser
            // or YouTube flags.
            Match plain = Regex.Match(x, @"^(?:найди|поищи|ищи|погугли)(?: (?:мне|пожалуйста))? (?:в интернете|в браузере|в гугле|в сети) (.+)$");
            if (plain.Success) return "web:search:" + plain.Groups[1].Value;
            if (Regex.IsMatch(x, @"^(?:выбери|включи|покажи) (?:самый интересный|лучший|самый популярный)(?: ролик| вариант| из них)?$")) return "yt:best";
            bool youtubeService = Regex.IsMatch(x, @"ют[уью]б|youtube|ю туб");
            if (Regex.IsMatch(x, @"^(?:закончили|на этом все|заверши разговор|конец разговора|хватит слушать|спасибо[,]? пока)$")) return "finish";
            if (browser)
            {
                if (Regex.IsMatch(x, @"^(?:вернись |перейди )?назад(?: на страницу)?$")) return "browser:back";
                if (Regex.IsMatch(x, @"^(?:перейди )?вперед$")) return "browser:forward";
                if (Regex.IsMatch(x, @"^(?:обнови|перезагрузи)(?: страницу| сайт)?$")) return "browser:reload";
                if (Regex.IsMatch(x, @"^(?:прокрути|пролистай|листай) (вверх|вниз)")) return x.Contains("вверх") ? "browser:up" : "browser:down";
            }
            // From here on a phrase is kept only with the youtube flag, a YouTube mention, or a
            // request for a video about something.
            if (!youtube && !youtubeService && !Regex.IsMatch(x, @"(?:ролик|видео).*(?:про |о |на тему )|(?:найди|покажи|поищи).*видео")) return null;
            if (Regex.IsMatch(x, @"^(?:почему|объясни почему).*(?:выбрал|ролик|это видео)")) return "yt:why";
            if (Regex.IsMatch(x, @"^(?:пауза|стоп|поставь на паузу|останови(?: видео| ролик| воспроизведение)?)$")) return "yt:pause";
            if (Regex.IsMatch(x, @"^(?:продолжи|продолжай|возобнови|сними с паузы)(?: видео| ролик| воспроизведение)?$")) return "yt:play";
            if (Regex.IsMatch(x, @"^(?:включи |покажи |открой )?(?:другой|другое|следующий|следующее)(?: ролик| видео)?$")) return "yt:next";
            if (Regex.IsMatch(x, @"^(?:включи |покажи |открой )?предыдущ(?:ий|ее)(?: ролик| видео)?$")) return "yt:prev";
            if (Regex.IsMatch(x, @"^(?:сделай )?(?:тише|убавь звук|громче|прибавь звук)$")) return x.Contains("тише") || x.Contains("убавь") ? "yt:quieter" : "yt:louder";
            if (Regex.IsMatch(x, @"^(?:покажи |открой |вернись [кв] )?(?:результаты|результатам|список)(?: поиска| роликов)?$")) return "yt:list";
            if (Regex.IsMatch(x, @"^(?:включи |выбери |открой |покажи )?(?:перв|втор|трет|четв|пят|шест|седьм|восьм|девят|десят|номер |ролик номер |видео номер |\d)"))
            {
                // "включи третий" finds "трет" at index 2 and gives "yt:index:3". With no stem, a
                // one- or two-digit number is used; with neither, parsing falls through.
                for (int i = 0; i < numbers.Length; i++) if (x.Contains(numbers[i])) return "yt:index:" + (i + 1);
                Match ordinal = Regex.Match(x, @"\b(\d{1,2})\b"); if (ordinal.Success) return "yt:index:" + ordinal.Groups[1].Value;
            }
            bool aiChoice = Regex.IsMatch(x, @"интересн|лучш|популярн|выбери сам|на твой вкус|на свое усмотрение");
            bool retrieval = Regex.IsMatch(x, @"^(?:найди|найти|поищи|ищи|покажи|показать|открой|открыть|включи|включить|хочу посмотреть|подбери|выбери)\b");
            // The phrase must start with a search verb, or start with a superlative and express a
            // wish to choose.
            if (!retrieval && !(aiChoice && Regex.IsMatch(x, @"^(?:самый|самое|лучший|наиболее)\s"))) return null;
            // Open or play without any video word is not treated as a video request.
            if (Regex.IsMatch(x, @"^(?:открой|открыть|включи|включить)\s") && !Regex.IsMatch(x, @"ролик|видео|видос|про |интересн|лучш")) return null;
            if (Regex.IsMatch(x, @"(?:приложение|программу|сайт)\s") && !youtubeService) return null;
            // Drops a trailing clause such as ", и выбери самый интересный" so it does not end up
            // in the query.
            string q = Regex.Replace(x, @"(?:,\s*|\s+(?:и |затем |потом ))(?:выбери|включи|открой|покажи) (?:самый|наиболее|сам |лучший|один из|самую).*$", "");
            q = Regex.Replace(q, @"^(?:найди|найти|ищи|поищи|покажи|показать|открой|открыть|включи|включить|хочу посмотреть|подбери|выбери)\s*", "");
            q = Regex.Replace(q, @"(?:на |в )?(?:ют[уью]б[ае]?|youtube|ю тубе?)\b", "");
            // "найди на ютубе видео про котов" has become " видео про котов" by this step, and
            // here "видео" and "про" are removed, leaving "котов".
            q = Regex.Replace(q, @"^\s*(?:(?:мне|самый|самые|интересные|интересный|лучший|лучшие|популярные|популярный|ролик|ролики|роликов|видеоролик|видеоролики|видео|видос|видосы|пожалуйста|про|о|об|по|на тему)\b[\s,]*)+", "").Trim(' ', '.', ',', '!', '?');
            // Several spoken forms of one game title become a single query spelling.
            q = Regex.Replace(q, @"\b(?:гэ?\s*т[эе]?\s*(?:а|эй)|джи\s*ти\s*э[йи]|гта|гэта|gta)\s*(?:пять|5|v)\b", "GTA 5", RegexOptions.IgnoreCase);
            if (q == "кто пять" || q == "где то пять" || q == "гта 5") q = "GTA 5";
            // Nothing left to search for: choose the best result if asked, or else give a bare
            // query command.
            if (q.Length == 0) return aiChoice ? "yt:best" : "yt:query";
            if (!retrieval) return aiChoice ? "yt:best" : null;
            // Playing is wanted when the phrase starts with a play verb or contains "и включи" or
            // "и запусти"; that tail is then cut from the query.
            bool play = Regex.IsMatch(x, @"^(?:включи|включить|запусти|хочу посмотреть)") || Regex.IsMatch(x, @"\bи (?:включи|запусти)\b");
            q = Regex.Replace(q, @"\s+и (?:включи|запусти)(?: его| видео| ролик)?$", "").Trim();
            // A choose command picks a video; a search command only lists results. The query is
            // cut to 180 characters.
            return (aiChoice || play ? "yt:choose:" : "yt:search:") + q.Substring(0, Math.Min(180, q.Length));
        }
    }
}
