using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using IxroRia;
using Xunit;

[Collection("assistant")]
public class AssistantTests {
    const string SignInTitle = "LORVITOR · Голос на рабочем столе";
    static readonly List<string> notices = new List<string>();
    static readonly string sessionFile = Path.Combine(Program.Root, "desktop-session.bin");
    static AssistantTests() { Stand.Ui(() => DesktopAssistant.Notice = text => { lock (notices) notices.Add(text); }); }

    internal static string Notice(Func<string, bool> wanted) { return Stand.Until(() => { lock (notices) return notices.FirstOrDefault(wanted); }, 90); }

    /// <summary>Types a code into the sign-in window and presses its button.</summary>
    static void Type(Form form, string code) {
        Stand.Ui(() => { Stand.Part<TextBox>(form).Text = code; Stand.Part<Button>(form).PerformClick(); });
    }

    internal static void SignIn(bool again = false) {
        if (File.Exists(sessionFile) && !again) return;
        Stand.Ui(() => DesktopAssistant.Connect());
        Form form = Stand.Window(SignInTitle);
        Type(form, "0000000000000000");
        Stand.Until(() => Stand.Ui(() => Stand.Part<Label>(form).Text.StartsWith("Не удалось войти.") ? "" : null));
        Type(form, Stand.Code("login"));
        Stand.Until(() => Stand.Ui(() => form.IsDisposed ? "" : null));
        Assert.True(File.Exists(sessionFile));
    }

    [Fact]
    public void SignInSavesTheSessionAndTalkIsAnsweredAloud() {
        File.Delete(sessionFile);
        SignIn(true);
        string speaker = Environment.GetEnvironmentVariable("LORVITOR_SPEAKER");
        File.Delete(speaker);
        Stand.Ui(() => DesktopAssistant.Dispatch("talk:Сколько лап у кошки?"));
        string answer = Notice(n => n.Contains("«Сколько лап у кошки?»"));
        Assert.Contains("В вопросе 4 слов", answer);
        Assert.True(File.ReadAllBytes(speaker).Any(b => b != 0), "the spoken answer reached the speaker");
    }

    [Fact]
    public void TalkWithoutSessionAsksSignInFirstThenTheQuestion() {
        SignIn();
        // The server doesn't answer the logout within the client's 45 s: this PC signs out anyway.
        Stand.Server("stall", new { path = "/api/logout" });
        Stand.Ui(() => DesktopAssistant.Logout());
        Notice(n => n == "Голосовой аккаунт отключён на этом ПК.");
        Assert.False(File.Exists(sessionFile));
        Stand.Ui(() => DesktopAssistant.Dispatch("talk:Где живут пингвины?"));
        Form form = Stand.Window(SignInTitle);
        Type(form, Stand.Code("login"));
        Assert.Contains("В вопросе 3 слов", Notice(n => n.Contains("«Где живут пингвины?»")));
        Assert.True(File.Exists(sessionFile));
    }

    static dynamic Asked(string question) {
        foreach (dynamic job in Stand.Server("chats")) if (job["question"] == question && job["done"]) return job;
        return null;
    }

    [Fact]
    public void StartedAssistantHearsTypedSpeechAndRestoresTheSession() {
        SignIn();
        string started = Environment.GetEnvironmentVariable("LORVITOR_STARTED");
        int before = File.Exists(started) ? File.ReadAllText(started).Length : 0;
        using (var run = new Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxroRia.exe"), "", null)) {
            run.Type("нокс открой калькулятор\n");
            Stand.Until(() => File.Exists(started) && File.ReadAllText(started).Substring(before).Contains("calc.exe") ? "" : null);
            Thread.Sleep(2000);
            // The greeting opens the conversation: the next question needs no name.
            run.Type("нокс\n");
            Thread.Sleep(2000);
            run.Type("расскажи о море\n");
            Stand.Until(() => Asked("расскажи о море"), 60);
            Thread.Sleep(3000);
            run.Type("закончили\n");
            Thread.Sleep(2000);
            run.Type("расскажи о горах\n");
            Thread.Sleep(3000);
            Assert.Null(Asked("расскажи о горах"));
            run.Type("нокс расскажи о горах\n");
            Stand.Until(() => Asked("расскажи о горах"), 60);
        }
    }

    [Fact]
    public void UnknownOrAmbiguousNamesOpenThePickerAndSitesThePrompt() {
        Stand.Ui(() => Program.WakeAction("фотошоп"));
        Form unknown = Stand.Window("Нокс · Запуск приложения");
        Assert.Equal("фотошоп", Stand.Ui(() => Stand.Part<ComboBox>(unknown).Text));
        Assert.Contains("калькулятор", Stand.Ui(() => Stand.Part<ComboBox>(unknown).Items.Cast<string>().ToArray()));
        Assert.Equal("Выбрать файл .exe…", Stand.Ui(() => Stand.Part<Button>(unknown).Text));
        Stand.Ui(() => Program.WakeAction("pick:хром"));
        Form picker = Stand.Window("Нокс · Запуск приложения");
        Assert.True(unknown.IsDisposed);
        Assert.Equal("Нашёл несколько программ. Выбери нужную.", Stand.Ui(() => Stand.Part<Label>(picker).Text));
        Assert.Equal(new[] { "хром бета", "хром дев" }, Stand.Ui(() => Stand.Part<ComboBox>(picker).Items.Cast<string>().ToArray()));
        Stand.Ui(() => picker.Close());
        Stand.Ui(() => Program.WakeAction("asksite"));
        Form prompt = Stand.Window("Нокс · Открыть сайт");
        Assert.Equal("Назови адрес сайта или введи его здесь.", Stand.Ui(() => Stand.Part<Label>(prompt).Text));
        Stand.Ui(() => Program.WakeAction("editsite:хабр.ком"));
        Form check = Stand.Window("Нокс · Открыть сайт");
        Assert.True(prompt.IsDisposed);
        Assert.Equal("хабр.ком", Stand.Ui(() => Stand.Part<TextBox>(check).Text));
        Assert.Equal("Проверь, правильно ли я услышал адрес.", Stand.Ui(() => Stand.Part<Label>(check).Text));
        Stand.Ui(() => check.Close());
    }
}
