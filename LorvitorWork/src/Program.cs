/*
 * Runs a console agent that offers a fixed set of actions through a local numbered menu or to a
 * paired phone. The actions are machine info, opening the calculator or a web page, read-only Git
 * queries on one local repository, and SSH checks or confirmed service changes on one remote host.
 * Main fills the static settings and builds the action list from what is configured and found on
 * disk. It then either loops over the menu or registers with the web API and polls it for jobs.
 * Both paths go through Perform, which uses Run for Git and ssh, while Post carries every API
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class LorvitorWork {
    /// <summary>
    /// One serializer instance is shared by Post and PairOwnAccount for both request and reply
    /// bodies.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    private const string Api = "https://assistant.example/api/work/";
    /// <summary>
    /// Stays null until the connect reply supplies it, so the connect request itself goes out
    /// without the device header.
    /// </summary>
    private static string token;
    private static string project;
    private static string alias;
    private static string unit;
    private static string keyPath;
    /// <summary>
    /// Zero means no -p option is passed, leaving the port to the SSH profile; the same holds for a
    /// null keyPath and the -i option.
    /// </summary>
    private static int port;

    /// <summary>
    /// Sends the payload as a JSON POST and parses the reply as a dictionary; a WebException is not
    /// caught here, so the polling loop decides whether to retry or stop.
    /// </summary>
    private static Dictionary<string, object> Post(string path, object payload) {
        using (var web = new WebClient()) {
            web.Encoding = Encoding.UTF8;
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            if (!string.IsNullOrEmpty(token)) web.Headers["X-Lorvitor-Device"] = token;
            string answer = web.UploadString(Api + path, "POST", Json.Serialize(payload));
            return Json.Deserialize<Dictionary<string, object>>(answer);
        }
    }
    /// <summary>
    /// A null from ReadLine at end of input becomes an empty string, so a closed console reads as
    /// pressing Enter.
    /// </summary>
    private static string Ask(string label) { Console.Write(label + " "); return (Console.ReadLine() ?? "").Trim(); }
    /// <summary>
    /// Decrypts a stored session with DPAPI for the current user, asks for confirmation, and
    /// requests a pairing code; a missing file, a refusal, or a network or decryption error returns
    /// null, and Main then asks for the code by hand.
    /// </summary>
    private static string PairOwnAccount() {
        string sessionFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVITOR", "desktop-session.bin");
        if (!File.Exists(sessionFile)) return null;
        try {
            string session = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(sessionFile), null, DataProtectionScope.CurrentUser));
            using (var web = new WebClient()) {
                web.Encoding = Encoding.UTF8;
                web.Headers[HttpRequestHeader.Authorization] = "Bearer " + session;
                var user = Json.Deserialize<Dictionary<string, object>>(web.DownloadString("https://assistant.example/api/me"));
                if (Ask("Подключить сервер к чатам пользователя «" + user["name"] + "»? [д/Enter — другой аккаунт]").ToLowerInvariant() != "д") return null;
                web.Headers[HttpRequestHeader.Authorization] = "Bearer " + session;
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                var pairing = Json.Deserialize<Dictionary<string, object>>(web.UploadString("https://assistant.example/api/work/pair", "POST", "{}"));
                return (string)pairing["code"];
            }
        } catch (WebException) { return null; } catch (CryptographicException) { return null; }
    }
    /// <summary>
    /// Starts the program with its input closed at once, so a prompt from git or ssh gets
    /// end-of-input instead of hanging, and merges stdout and stderr into one buffer.
    /// </summary>
    private static string Run(string bin, string args, string cwd) {
        var psi = new ProcessStartInfo(bin, args) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = cwd,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        var output = new StringBuilder();
        object gate = new object();
        DataReceivedEventHandler add = delegate(object s, DataReceivedEventArgs e) {
            if (e.Data == null) return;
            // Both handlers can fire on different threads, hence the lock. For example, with 5790
            // characters buffered, a 30-character line is cut to 10 plus a line break, and later
            // lines are dropped.
            lock (gate) { if (output.Length < 5800) output.AppendLine(e.Data.Substring(0, Math.Min(5800 - output.Length, e.Data.Length))); }
        };
        using (var process = new Process { StartInfo = psi }) {
            process.OutputDataReceived += add; process.ErrorDataReceived += add;
            process.Start(); process.StandardInput.Close();
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // After 25 seconds the process is killed and the call fails with a timeout message.
            if (!process.WaitForExit(25000)) { try { process.Kill(); } catch { } throw new Exception("Превышено время ожидания."); }
            // The second, untimed wait lets the asynchronous output handlers finish, so the buffer
            // is complete before it is read.
            process.WaitForExit();
            // A non-zero exit becomes an exception carrying the collected output, so callers show
            // it as the error text.
            if (process.ExitCode != 0) throw new Exception(output.Length > 0 ? output.ToString() : "Код завершения " + process.ExitCode);
        }
        return output.Length > 0 ? output.ToString() : "Готово.";
    }
    private static string Git {
        // Only the default install location is used; Main offers Git actions only if this file
        // exists.
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Git\cmd\git.exe"); }
    }
    private static string Ssh { get { return Path.Combine(Environment.SystemDirectory, @"OpenSSH\ssh.exe"); } }
    /// <summary>
    /// Any name outside the handled set throws, and both callers turn the exception into a printed
    /// or reported error.
    /// </summary>
    private static string Perform(string action) {
        if (action == "host_info") return Environment.MachineName + "\n" + Environment.OSVersion.VersionString + "\nЛогических процессоров: " + Environment.ProcessorCount;
        if (action == "calculator") { Process.Start(Path.Combine(Environment.SystemDirectory, "calc.exe")); return "Калькулятор открыт."; }
        if (action == "youtube") { Process.Start(new ProcessStartInfo("https://www.youtube.com/") { UseShellExecute = true }); return "YouTube открыт."; }
        // The options avoid taking the index lock and skip fsmonitor; status lists only changes to
        // tracked files, and diff gives a per-file stat summary. Both run inside the project
        // folder.
        if (action == "git_status" || action == "git_diff")
            return Run(Git, "--no-optional-locks -c core.fsmonitor=false " + (action == "git_status" ? "status --short --untracked-files=no" : "diff --no-ext-diff --stat"), project);
        string remote;
        switch (action) {
            case "ssh_status": remote = "uptime && df -h /"; break;
            case "ssh_service": remote = "systemctl --user is-active " + unit; break;
            case "ssh_restart":
            case "ssh_enable":
                string op = action == "ssh_restart" ? "restart" : "enable";
                // Restart and enable need "ДА" typed exactly at this PC's console, even for a
                // phone job, and the poll loop waits until it is answered.
                if (Ask("Разрешить systemctl --user " + op + " " + unit + " на " + alias + "? Введите ДА:") != "ДА") throw new Exception("Действие отклонено на ПК.");
                // The state check runs only if the operation succeeded, so the output shows the
                // resulting state.
                remote = "systemctl --user " + op + " " + unit + " && systemctl --user " + (action == "ssh_restart" ? "is-active" : "is-enabled") + " " + unit;
                break;
            default: throw new Exception("Неизвестное действие.");
        }
        // BatchMode rules out password prompts and StrictHostKeyChecking=yes refuses unknown host
        // keys. Forwarding is disabled, and the port and key options appear only when they were
        // set.
        return Run(Ssh, "-T -o BatchMode=yes -o StrictHostKeyChecking=yes -o ConnectTimeout=8 -o ClearAllForwardings=yes -o ForwardAgent=no " + (port == 0 ? "" : "-p " + port + " ") + (string.IsNullOrEmpty(keyPath) ? "" : "-o IdentitiesOnly=yes -i \"" + keyPath + "\" ") + alias + " \"" + remote + "\"", Environment.SystemDirectory);
    }
    /// <summary>
    /// The file dialog in Main needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        // Self-test prints host info and exits before any network setup or prompts.
        if (args.Length == 1 && args[0] == "--self-test") { Console.WriteLine(Perform("host_info")); return 0; }
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        try {
            Console.WriteLine("LORVITOR WORK");
            // --server means pairing through the stored account, --pair means pairing with a typed
            // code, and no arguments means asking. Any other arguments leave pairingMode false,
            // which gives the local menu.
            bool ownAccount = args.Length == 1 && args[0] == "--server";
            bool pairingMode = ownAccount || (args.Length == 1 && args[0] == "--pair");
            if (args.Length == 0) pairingMode = Ask("1 — этот компьютер; 2 — управление с телефона. Выберите режим [1]:") == "2";
            string code = ownAccount ? PairOwnAccount() : null;
            if (pairingMode && code == null) {
                Console.WriteLine("Откройте «+» в чате LORVITOR и выберите «Сервер по SSH» или «Управление ПК».");
                code = Ask("Одноразовый код:");
                // Accepts exactly 16 hex digits.
                if (!Regex.IsMatch(code, "^[A-Fa-f0-9]{16}$")) throw new Exception("Нужен код из 16 символов.");
            }
            project = Ask("Папка локального Git-проекта (Enter — пропустить):").Trim('"');
            alias = Ask("Адрес user@host или имя из SSH config (Enter — пропустить):");
            // An optional user of up to 32 characters plus a host of up to 253, both starting
            // alphanumeric. The alias cannot begin with a hyphen that ssh would read as an option,
            // and it cannot hold spaces or quotes.
            if (alias != "" && !Regex.IsMatch(alias, @"^(?:[A-Za-z0-9][A-Za-z0-9._-]{0,31}@)?[A-Za-z0-9][A-Za-z0-9._-]{0,252}$")) throw new Exception("Проверьте имя SSH-сервера.");
            if (alias != "") {
                string p = Ask("Порт SSH (Enter — из профиля):");
                // An empty answer keeps port at zero; out-of-range or non-numeric input aborts
                // setup.
                if (p != "" && (!int.TryParse(p, out port) || port < 1 || port > 65535)) throw new Exception("Проверьте порт.");
                if (Ask("Выбрать файл закрытого ключа? [д/Enter — ключ из профиля или ssh-agent]").Equals("д", StringComparison.OrdinalIgnoreCase)) {
                    using (var dlg = new OpenFileDialog { Title = "Закрытый SSH-ключ на этом ПК" })
                        if (dlg.ShowDialog() != DialogResult.OK) throw new Exception("Выбор ключа отменён."); else keyPath = Path.GetFullPath(dlg.FileName);
                }
            }
            // A service name is asked only when an SSH host was given, since service actions run
            // over SSH.
            unit = alias == "" ? "" : Ask("Имя своей пользовательской службы .service (Enter — пропустить):");
            // Must end in .service and use a limited character set, because it is placed inside
            // the quoted remote command.
            if (unit != "" && !Regex.IsMatch(unit, @"^[A-Za-z0-9][A-Za-z0-9_.@-]{0,60}\.service$")) throw new Exception("Проверьте имя службы.");
            var actions = new List<string> { "host_info", "calculator", "youtube" };
            // Git actions are offered only when the folder exists and git was found; the path is
            // made absolute first.
            if (project != "" && Directory.Exists(project) && File.Exists(Git)) { project = Path.GetFullPath(project); actions.Add("git_status"); actions.Add("git_diff"); }
            if (alias != "" && File.Exists(Ssh)) { actions.Add("ssh_status"); if (unit != "") { actions.Add("ssh_service"); actions.Add("ssh_restart"); actions.Add("ssh_enable"); } }
            if (!pairingMode) {
                var labels = new Dictionary<string, string> {
                    {"host_info", "Состояние компьютера"}, {"calculator", "Калькулятор"}, {"youtube", "YouTube"},
                    {"git_status", "Изменения в проекте"}, {"git_diff", "Сводка Git"},
                    {"ssh_status", "Состояние сервера по SSH"}, {"ssh_service", "Состояние службы"},
                    {"ssh_restart", "Перезапустить службу"}, {"ssh_enable", "Включить автозапуск службы"}
                };
                for (int n = 0; n < actions.Count; n++) Console.WriteLine((n + 1) + " · " + labels[actions[n]]);
                while (true) {
                    string choice = Ask("Номер действия (Enter — выйти):");
                    if (choice.Length == 0) return 0;
                    int selected;
                    // Non-numeric or out-of-range input is silently ignored and the prompt
                    // repeats.
                    if (int.TryParse(choice, out selected) && selected >= 1 && selected <= actions.Count) {
                        try { Console.WriteLine(Perform(actions[selected - 1])); } catch (Exception e) { Console.WriteLine(e.Message); }
                    }
                }
            }
            // Sends the pairing code, machine name and configured action list; a reply without a
            // token throws and ends setup through the outer handler.
            var connected = Post("connect", new { code = code, name = Environment.MachineName, actions = actions });
            token = (string)connected["token"];
            Console.WriteLine("Подключено. На телефоне доступны действия для этого ПК. Закройте окно, чтобы остановить работу.");
            while (true) {
                try {
                    var job = Post("next", new { })["job"] as Dictionary<string, object>;
                    if (job != null) {
                        string name = (string)job["action"];
                        bool ok = true;
                        Console.WriteLine(DateTime.Now.ToShortTimeString() + " · " + name);
                        string result;
                        // A job name is rechecked against the local list, so the phone can only
                        // run actions configured on this PC.
                        try { if (!actions.Contains(name)) throw new Exception("Действие не настроено."); result = Perform(name); }
                        catch (Exception error) { ok = false; result = error.Message; }
                        // The result is cut to 6000 characters before it is reported.
                        Post("results/" + (string)job["id"], new { ok = ok, output = result.Substring(0, Math.Min(6000, result.Length)) });
                    }
                } catch (WebException web) {
                    var response = web.Response as HttpWebResponse;
                    // A 401 ends the agent; other web errors are retried after the pause, while
                    // exceptions of other kinds leave the loop through the outer handler.
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized) throw new Exception("Устройство отключено.");
                    Console.WriteLine("Повторяю соединение…");
                }
                Thread.Sleep(4500);
            }
        } catch (Exception e) {
            // Keeps the window open until Enter, then returns exit code 1.
            Console.WriteLine(e.Message);
            Console.WriteLine("Нажмите Enter для выхода.");
            Console.ReadLine();
            return 1;
        }
    }
}
