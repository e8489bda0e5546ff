using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class WorkTests {
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorvitorWork.exe");

    /// <summary>Runs LORVITOR WORK under Mono as a user would, typing the given lines.</summary>
    internal static string Work(string args, string typed, string folder = null) {
        var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            WorkingDirectory = folder ?? AppDomain.CurrentDomain.BaseDirectory,
            StandardOutputEncoding = new System.Text.UTF8Encoding(false)
        };
        using (var process = Process.Start(psi)) {
            process.StandardInput.Write(typed);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(120000));
            return output;
        }
    }

    [Fact]
    public void SelfTestPrintsThisHost() {
        string output = Work("--self-test", "");
        Assert.Contains(Environment.MachineName, output);
        Assert.Contains("Логических процессоров: " + Environment.ProcessorCount, output);
        Assert.DoesNotContain("LORVITOR WORK", output);
    }
}
