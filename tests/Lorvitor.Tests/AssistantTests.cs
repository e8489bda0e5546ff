using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using IxroRia;
using Xunit;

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

    internal static void SignIn() {
        if (File.Exists(sessionFile)) return;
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
        SignIn();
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
        Stand.Ui(() => DesktopAssistant.Logout());
        Notice(n => n == "Голосовой аккаунт отключён на этом ПК.");
        Assert.False(File.Exists(sessionFile));
        Stand.Ui(() => DesktopAssistant.Dispatch("talk:Где живут пингвины?"));
        Form form = Stand.Window(SignInTitle);
        Type(form, Stand.Code("login"));
        Assert.Contains("В вопросе 3 слов", Notice(n => n.Contains("«Где живут пингвины?»")));
        Assert.True(File.Exists(sessionFile));
    }
}
