using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-ins that tests/run starts: the server's phone and bot side, and a UI thread.</summary>
static class Stand {
    internal static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    internal static dynamic Server(string path, object body = null) {
        using (var web = new WebClient { Encoding = Encoding.UTF8 }) {
            string answer = body == null ? web.DownloadString("https://assistant.example/stub/" + path)
                : web.UploadString("https://assistant.example/stub/" + path, json.Serialize(body));
            return json.DeserializeObject(answer);
        }
    }
    internal static string Code(string kind) { return (string)Server(kind + "-code", new { })["code"]; }

    internal static T Until<T>(Func<T> probe, int seconds = 40) where T : class {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        for (T value; DateTime.UtcNow < end; Thread.Sleep(200)) if ((value = probe()) != null) return value;
        throw new TimeoutException();
    }

    static readonly SynchronizationContext ui = StartUi();
    static SynchronizationContext StartUi() {
        SynchronizationContext context = null;
        using (var ready = new ManualResetEvent(false)) {
            var thread = new Thread(() => {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
        }
        return context;
    }
    /// <summary>Runs on the assistant's UI thread, as its tray menu and wake listener do.</summary>
    internal static T Ui<T>(Func<T> action) { T result = default(T); ui.Send(_ => result = action(), null); return result; }
    internal static void Ui(Action action) { ui.Send(_ => action(), null); }
    internal static Form Window(string title) { return Until(() => Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title))); }
    internal static T Part<T>(Form form) where T : Control { return Ui(() => form.Controls.OfType<T>().First()); }
}

/// <summary>A program run as a user runs it: typed input, output read as it comes.</summary>
sealed class Run : IDisposable {
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    internal Run(string exe, string args, string typed, string folder = null) {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            WorkingDirectory = folder ?? AppDomain.CurrentDomain.BaseDirectory, StandardOutputEncoding = new UTF8Encoding(false)
        };
        process = Process.Start(psi);
        process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        if (typed != null) Type(typed);
    }
    internal void Type(string line) { process.StandardInput.Write(line); process.StandardInput.Flush(); }
    internal string Output { get { lock (output) return output.ToString(); } }
    internal string WaitFor(string text, int seconds = 40) { return Stand.Until(() => Output.Contains(text) ? Output : null, seconds); }
    internal string Exit() { process.StandardInput.Close(); Assert.True(process.WaitForExit(60000)); process.WaitForExit(); return Output; }
    public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
}
