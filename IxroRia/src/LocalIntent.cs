/*
 * Turns short Russian voice-style text into local actions and returns a Russian reply, or null
 * when nothing matches. Execute strips the wake phrase through Clean, then tries browser commands,
 * then a file search, then launching an installed program, in that order. Browser commands travel
 * as prefixed strings: "url:" opens an address directly, and anything else goes to
 * DefaultBrowser.Run, whose result code Response turns into text.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IxroRia {
    internal static class LocalIntent {
        internal static string Clean(string text) {
            // Removes an optional "эй" and one of two wake words at the start, with the
            // punctuation after them. For example, "Нокс, открой YouTube!" becomes "открой
            // YouTube". The text must not be null.
            string value = Regex.Replace(text.Trim(), @"^(?:эй[\s,]+)?(?:нокс|lorvitor)[\s,!.:]+", "", RegexOptions.IgnoreCase);
            return value.Trim().TrimEnd('.', '?', '!');
        }

        internal static string BrowserCommand(string text) {
            string value = Clean(text);
            string media = MediaCommands.Parse(value, true, Regex.IsMatch(value, @"^(?:включи|покажи|открой|выбери|продолжи|следующий|предыдущий|результаты|пауза)", RegexOptions.IgnoreCase));
            // A "finish" result is treated like no media match, so the site-opening check below
            // still runs.
            if (media != null && media != "finish") {
                return media;
            }
            // Group 1 records whether the word "сайт" was given, and group 2 is the target.
            Match opening = Regex.Match(value, @"^(?:открой|открыть|запусти|включи)\s+(сайт\s+)?(.+)$", RegexOptions.IgnoreCase);
            if (opening.Success) {
                string target = opening.Groups[2].Value;
                string direct = Sites.Address(target);
                if (direct != null) {
                    return "url:" + direct;
                }
                // An unresolved target becomes a web search only when "сайт" was said. Otherwise
                // null lets Execute try it as a program.
                if (opening.Groups[1].Success) {
                    return "web:search:" + target;
                }
            }
            return null;
        }

        internal static async Task<string> Browser(string command, CancellationToken cancel) {
            // The four-character "url:" prefix is stripped and the browser is reset before the
            // address opens.
            if (command.StartsWith("url:")) {
                DefaultBrowser.Reset();
                DefaultBrowser.Open(command.Substring(4));
                return "open";
            }
            return await DefaultBrowser.Run(command, cancel);
        }

        /// <summary>
        /// Any unlisted code, including null, falls to the default reply that the browser did not
        /// confirm the action.
        /// </summary>
        internal static string Response(string code) {
            switch (code) {
                case "open":
                    return "Открываю в браузере по умолчанию.";
                case "done":
                    return "Команда выполнена.";
                case "results":
                    return "Открываю результаты поиска.";
                case "video":
                    return "Открываю выбранный ролик.";
                case "paused":
                    return "На паузе.";
                case "play":
                    return "Воспроизведение продолжено.";
                case "which":
                    return "Какой ролик найти?";
                case "empty":
                    return "Результаты открыты. Пока не удалось прочитать список видео в активной вкладке.";
                case "chooseagain":
                    return "В списке нет ролика с таким номером.";
                default:
                    return "Браузер не подтвердил действие. Откройте плеер и запустите видео.";
            }
        }

        internal static void SearchFiles(string text) {
            // Both the query and the user-profile path are escaped so they stay inside the
            // search-ms URI. Shell execution is needed so Windows handles that protocol.
            string query = "search-ms:displayname=LORVITOR&query=" + Uri.EscapeDataString(text) +
                "&crumb=location:" + Uri.EscapeDataString(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            Process.Start(new ProcessStartInfo(query) { UseShellExecute = true });
        }

        internal static async Task<string> Execute(string text) {
            // Empty, whitespace-only or over-300-character input is rejected with null before any
            // parsing.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 300) {
                return null;
            }
            // Browser commands are tried first, so "открой" followed by a known site opens the
            // site rather than a program with that name.
            string browser = BrowserCommand(text);
            if (browser != null) {
                return Response(await Browser(browser, CancellationToken.None));
            }
            string clean = Clean(text);
            Match file = Regex.Match(clean, @"^(?:найди|поищи|отыщи)\s+(?:файл|документ)\s+(.+)$", RegexOptions.IgnoreCase);
            if (file.Success) {
                SearchFiles(file.Groups[1].Value);
                return "Открываю результаты в Проводнике.";
            }
            Match open = Regex.Match(clean, @"^(?:открой|запусти|включи)\s+(?:(?:приложение|программу)\s+)?(.+)$", RegexOptions.IgnoreCase);
            if (!open.Success) {
                return null;
            }
            string name = open.Groups[1].Value;
            string target = DesktopApps.Resolve(name);
            // The program name is quoted back as the user said it.
            if (target == null) {
                return "Программа «" + name + "» не найдена в списке установленных.";
            }
            DesktopApps.OpenTarget(target);
            return "Открываю " + name + ".";
        }
    }
}
