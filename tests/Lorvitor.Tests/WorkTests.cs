using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class WorkTests {
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorvitorWork.exe");

    static string Shell(string command, string folder) {
        var psi = new ProcessStartInfo("sh", "-c '" + command + "'") { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true };
        using (var process = Process.Start(psi)) { string text = process.StandardOutput.ReadToEnd(); process.WaitForExit(); Assert.Equal(0, process.ExitCode); return text; }
    }
    /// <summary>A folder to start from, with the Git and OpenSSH stand-ins.</summary>
    static string Folder() {
        string folder = Path.Combine(Path.GetTempPath(), "work-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Shell(Path.Combine(Stand.Repo, "stubs/windows/work-folder"), folder);
        return folder;
    }
    static Run Work(string args, string typed) { return new Run(Exe, args, typed, Folder()); }

    [Fact]
    public void SelfTestPrintsThisHost() {
        using (var run = new Run(Exe, "--self-test", "")) {
            string output = run.Exit();
            Assert.Contains(Environment.MachineName, output);
            Assert.Contains("Логических процессоров: " + Environment.ProcessorCount, output);
            Assert.DoesNotContain("LORVITOR WORK", output);
        }
    }

    [Fact]
    public void LocalMenuRunsEachActionAndGoesOnAfterAnError() {
        string folder = Folder(), project = Path.Combine(folder, "project");
        Directory.CreateDirectory(project);
        Shell("git init -q && echo one > file.txt && git add file.txt && git -c user.name=t -c user.email=t@t commit -qm one && echo two > file.txt", project);
        // A unit of the SSH server stand-in that tests/run started (stubs/ssh/start).
        File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("LORVITOR_SSH"), "units/user/lorvitor-test.service"), "[Service]\nExecStart=/bin/true\n");
        string started = Environment.GetEnvironmentVariable("LORVITOR_STARTED");
        long before = File.Exists(started) ? File.ReadAllText(started).Length : 0;
        // host, calculator, YouTube (the shell can't open a URL on Mono), git status and diff,
        // then through ssh and the SSH config's alias: SSH status, service status, restart refused,
        // restart, enable.
        string output;
        using (var run = new Run(Exe, "", "1\n" + project + "\nlorvitor-ssh\n\n\nlorvitor-test.service\n1\n2\n3\n4\n5\n6\n7\n8\nнет\n8\nДА\n9\nДА\n\n", folder)) output = run.Exit();
        Assert.Contains("9 · Включить автозапуск службы", output);
        Assert.Contains(Environment.MachineName, output);
        Assert.Contains("Калькулятор открыт.", output);
        Assert.Contains("calc.exe", File.ReadAllText(started).Substring((int)before));
        Assert.DoesNotContain("YouTube открыт.", output);
        Assert.Contains(" M file.txt", output);
        Assert.Contains("file.txt | 2 +-", output);
        Assert.Contains("load average", output);
        Assert.Contains("inactive", output);
        Assert.Contains("Действие отклонено на ПК.", output);
        Assert.Contains("Введите ДА: active", output);
        Assert.Contains("enabled\n", output);
    }

    [Fact]
    public void SshErrorIsPrintedAndTheMenuGoesOn() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using (var run = Work("", "1\n\n" + Environment.UserName + "@127.0.0.1\n" + port + "\n\n\n4\n1\n\n")) {
            string output = run.Exit();
            int refused = output.IndexOf("ssh: connect to host 127.0.0.1 port " + port + ": Connection refused");
            Assert.True(refused > 0, output);
            Assert.True(output.IndexOf(Environment.MachineName, refused) > refused);
        }
    }

    [Fact]
    public void MainChecksWhatIsTyped() {
        var cases = new[] {
            new[] { "--pair", "12345\n", "Нужен код из 16 символов." },
            new[] { "", "1\n\nbad host\n", "Проверьте имя SSH-сервера." },
            new[] { "", "1\n\nuser@server\n70000\n", "Проверьте порт." },
            new[] { "", "1\n\nserver\n\n\nnot-a-unit\n", "Проверьте имя службы." },
        };
        foreach (var c in cases)
            using (var run = Work(c[0], c[1])) Assert.Contains(c[2] + "\nНажмите Enter для выхода.", run.Exit());
    }

    /// <summary>The phone's side: a job queued for the device, its result, and the device revoked.</summary>
    internal static void PhoneControl(Run run, Func<dynamic, bool> mine) {
        run.WaitFor("Подключено.");
        dynamic device = Stand.Until(() => { foreach (dynamic d in Stand.Server("devices")) if (mine(d)) return d; return null; });
        Assert.Equal(Environment.MachineName, device["name"]);
        string token = device["token"];
        string job = Stand.Server("devices/" + token + "/jobs", new { action = "host_info" })["id"];
        string refused = Stand.Server("devices/" + token + "/jobs", new { action = "ssh_restart" })["id"];
        dynamic result = Stand.Until(() => { var r = Stand.Server("jobs/" + job); return r["done"] ? r : null; });
        Assert.True(result["ok"]);
        Assert.Contains("Логических процессоров", (string)result["output"]);
        dynamic no = Stand.Until(() => { var r = Stand.Server("jobs/" + refused); return r["done"] ? r : null; });
        Assert.False(no["ok"]);
        Assert.Equal("Действие не настроено.", no["output"]);
        Stand.Server("devices/" + token + "/revoke", new { });
        run.WaitFor("Устройство отключено.");
    }

    [Fact]
    public void PhoneControlRunsQueuedJobsUntilRevoked() {
        string code = Stand.Code("pair");
        using (var run = Work("--pair", code + "\n\n\n")) PhoneControl(run, d => d["code"] == code);
    }

    [Fact]
    public void ServerModePairsTheAccountTheAssistantSignedIn() {
        AssistantTests.SignIn();
        var before = new HashSet<string>();
        foreach (dynamic d in Stand.Server("devices")) before.Add(d["token"]);
        using (var run = Work("--server", "д\n\n\n")) {
            run.WaitFor("Подключить сервер к чатам пользователя «Пользователь LORVITOR»?");
            PhoneControl(run, d => !before.Contains(d["token"]) && d["account"] == "Пользователь LORVITOR");
        }
        // Any other answer asks for a one-time code instead.
        using (var run = Work("--server", "нет\n12345\n"))
            Assert.Contains("Одноразовый код: Нужен код из 16 символов.", run.Exit());
    }
}
