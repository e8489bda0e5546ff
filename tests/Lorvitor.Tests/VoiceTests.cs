using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxroRia;
using Microsoft.Win32;
using Windows.Media.Control;
using Xunit;

/// <summary>Programs the user added in the picker: two whose names sound alike and one under a
/// built-in's name, saved before the assistant first reads the installed programs, and removed
/// when the tests end.</summary>
public sealed class UserPrograms : IDisposable {
    const string Key = @"Software\LORVITOR\Applications";
    static readonly string[] names = { "Хром бета", "Хром дев", "Диспетчер задач" };
    readonly string folder = Path.Combine(Path.GetTempPath(), "lorvitor-programs");
    public UserPrograms() {
        Directory.CreateDirectory(folder);
        using (RegistryKey saved = Registry.CurrentUser.CreateSubKey(Key))
            foreach (string name in names) {
                string path = Path.Combine(folder, name.Replace(' ', '-') + ".exe");
                File.WriteAllText(path, "");
                saved.SetValue(name, path);
            }
    }
    public void Dispose() {
        using (RegistryKey saved = Registry.CurrentUser.OpenSubKey(Key, true))
            foreach (string name in names) saved.DeleteValue(name, false);
        Directory.Delete(folder, true);
    }
}
[CollectionDefinition("assistant")] public class AssistantCollection : ICollectionFixture<UserPrograms> { }

[Collection("assistant")]
public class VoiceTests {
    static string Hear(WakeDecoder decoder, string line) { byte[] bytes = Encoding.UTF8.GetBytes(line + "\n"); return decoder.Feed(bytes, bytes.Length); }
    /// <summary>A decoder that hears a quiet assistant: no window open, nothing playing.</summary>
    static WakeDecoder Decoder() {
        DesktopAssistant.Stop();
        Stand.Until(() => DesktopAssistant.Talking ? null : "");
        return new WakeDecoder(Path.Combine(Path.GetTempPath(), "lorvitor-speech"));
    }

    [Fact]
    public void WakeWordOpensAnEightSecondWindowAndStartsConversation() {
        using (var decoder = Decoder()) {
            Assert.Null(Hear(decoder, "открой калькулятор"));
            Assert.Equal("greeting", Hear(decoder, "нокс"));
            Assert.Equal("калькулятор", Hear(decoder, "открой калькулятор"));
            Assert.Null(Hear(decoder, "открой калькулятор"));
            Assert.Equal("greeting", Hear(decoder, "нокс привет"));
            Assert.Equal("voice", Hear(decoder, "начни разговор"));
            Assert.Null(Hear(decoder, "начни разговор"));
            Assert.Equal("voice", Hear(decoder, "нокс начни разговор"));
            Assert.Null(Hear(decoder, "нокс отмена"));
        }
    }

    [Fact]
    public void AddressedCommandsBecomeProgramsSitesAndActions() {
        using (var decoder = Decoder()) {
            Assert.Equal("калькулятор", Hear(decoder, "нокс запусти программу калькулятор"));
            Assert.Equal("блокнот", Hear(decoder, "нокс открой ноутпад"));
            Assert.Equal("site:хабр точка ком", Hear(decoder, "нокс открой сайт хабр точка ком"));
            Assert.Equal("site:youtube", Hear(decoder, "нокс открой сайт ютуб"));
            Assert.Equal("find:отчёт за май", Hear(decoder, "нокс найди файл отчёт за май"));
            Assert.Equal("snip", Hear(decoder, "нокс сделай скриншот"));
            Assert.Equal("lock", Hear(decoder, "нокс заблокируй компьютер"));
            Assert.Equal("yt:pause", Hear(decoder, "нокс поставь на паузу"));
            Assert.Equal("yt:search:котов", Hear(decoder, "нокс найди видео про котов"));
            Assert.Equal("finish", Hear(decoder, "нокс закончили"));
            Assert.Equal("talk:почему небо голубое", Hear(decoder, "нокс почему небо голубое"));
            // Without the name, file search, screenshots and locking are refused even while
            // the assistant follows the user.
            Stand.Ui(() => DesktopAssistant.Dispatch("калькулятор"));
            Stand.Until(() => DesktopAssistant.Follow && !DesktopAssistant.Talking ? "" : null);
            Assert.Null(Hear(decoder, "найди файл отчёт"));
            Assert.Null(Hear(decoder, "сделай скриншот"));
            Assert.Equal("yt:pause", Hear(decoder, "поставь на паузу"));
            DesktopAssistant.Stop();
        }
    }

    [Fact]
    public void ScreenshotAndLockRunAfterTheConfirmClip() {
        string started = Environment.GetEnvironmentVariable("LORVITOR_STARTED");
        int before = File.Exists(started) ? File.ReadAllText(started).Length : 0;
        Func<string, string> ran = line => File.Exists(started) && File.ReadAllText(started).Substring(before).Contains(line + "\n") ? "" : null;
        using (var decoder = Decoder()) {
            string snip = Hear(decoder, "нокс сделай скриншот");
            Stand.Ui(() => DesktopAssistant.Dispatch(snip));
            Stand.Until(() => ran("ms-screenclip: "));
            // The decoder doesn't listen while the confirm clip plays.
            Stand.Until(() => DesktopAssistant.Talking ? null : "");
            string lockIt = Hear(decoder, "нокс заблокируй компьютер");
            Stand.Ui(() => DesktopAssistant.Dispatch(lockIt));
            Stand.Until(() => ran("LockWorkStation"));
        }
    }

    [Fact]
    public async Task MediaCommandsControlTheDefaultBrowsersSession() {
        var session = (await GlobalSystemMediaTransportControlsSessionManager.RequestAsync()).GetCurrentSession();
        Func<string, Task<string>> run = cmd => DefaultBrowser.Run(cmd, CancellationToken.None);
        Func<double> position = () => session.GetTimelineProperties().Position.TotalSeconds;
        Assert.Equal("paused", await run("yt:pause"));
        Assert.Equal(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused, session.GetPlaybackInfo().PlaybackStatus);
        double stopped = position();
        Assert.Equal("paused", await run("yt:pause"));
        Assert.Equal(stopped, position());
        Assert.Equal("play", await run("yt:play"));
        Assert.Equal(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing, session.GetPlaybackInfo().PlaybackStatus);
        Assert.Equal("done", await run("media:at:60"));
        Assert.InRange(position(), 60, 62.5);
        Assert.Equal("done", await run("media:seek:3000"));
        double end = session.GetTimelineProperties().MaxSeekTime.TotalSeconds;
        Assert.Equal(end, position());
        Assert.Equal("unavailable", await run("media:seek:-90000"));
        Assert.Equal(end, position());
    }

    [Fact]
    public void MissingNamesAreAskedForWithinTwelveSeconds() {
        using (var decoder = Decoder()) {
            Assert.Equal("ask", Hear(decoder, "нокс открой"));
            Assert.Equal("калькулятор", Hear(decoder, "калькулятор"));
            Assert.Null(Hear(decoder, "калькулятор"));
            Assert.Equal("pick:фотошоп", Hear(decoder, "нокс открой фотошоп"));
            Assert.Equal("pick:хром", Hear(decoder, "нокс открой хром"));
            Assert.Equal("asksite", Hear(decoder, "нокс открой сайт"));
            Assert.Equal("site:хабр точка ком", Hear(decoder, "хабр точка ком"));
        }
    }

    [Fact]
    public void MediaPhrasesParse() {
        Assert.Equal("media:seek:30", MediaCommands.Parse("перемотай вперёд на тридцать секунд", true, true));
        Assert.Equal("media:seek:-60", MediaCommands.Parse("отмотай назад на минуту", true, true));
        Assert.Equal("media:seek:12", MediaCommands.Parse("перемотай вперёд на двенадцать секунд", true, true));
        Assert.Equal("media:seek:-10", MediaCommands.Parse("перемотай назад", true, true));
        Assert.Equal("media:at:90", MediaCommands.Parse("перейди на 1:30", true, true));
        Assert.Equal("media:at:150", MediaCommands.Parse("перейди на две минуты тридцать секунд", true, true));
        Assert.Null(MediaCommands.Parse("перейди на сто минут семьдесят секунд", true, true));
        Assert.Equal("yt:index:2", MediaCommands.Parse("включи второй ролик", true, true));
        Assert.Equal("yt:index:12", MediaCommands.Parse("номер 12", true, true));
        Assert.Equal("yt:next", MediaCommands.Parse("следующий", true, true));
        Assert.Null(MediaCommands.Parse("следующий", true, false));
        Assert.Equal("yt:search:котов", MediaCommands.Parse("найди на ютубе котов", true, false));
        Assert.Equal("browser:back", MediaCommands.Parse("назад", true, false));
        Assert.Null(MediaCommands.Parse("назад", false, false));
        Assert.Equal("yt:choose:GTA 5", MediaCommands.Parse("включи видео про гта пять", false, false));
        Assert.Equal("yt:best", MediaCommands.Parse("выбери самый интересный", false, false));
        Assert.Equal("web:search:погода", MediaCommands.Parse("найди в интернете погода", false, false));
    }

    [Fact]
    public void SiteAddressesParse() {
        Assert.Equal("https://www.youtube.com/", Sites.Address("ютуб"));
        Assert.Equal("https://habr.com/", Sites.Address("хабр точка ком"));
        Assert.Equal("https://my-site.ru/", Sites.Address("my дефис site точка ру"));
        Assert.Equal("https://example.com/path?q=1", Sites.Address("example.com/path?q=1"));
        Assert.Null(Sites.Address("javascript:alert(1)"));
        Assert.Null(Sites.Address("ftp://example.com"));
        Assert.Null(Sites.Address("user@example.com"));
        Assert.Null(Sites.Address("https://user:pass@example.com"));
        Assert.Null(Sites.Address("просто слова"));
        Assert.NotNull(Sites.Address("пример.рф"));
        Assert.Null(Sites.Address("bad_host!.com"));
    }

    [Fact]
    public void VideosRankByCoverageThenViews() {
        var both = new DefaultBrowser.Video { title = "Кошки и собаки", meta = "1,2 млн просмотров" };
        var one = new DefaultBrowser.Video { title = "Кошки", meta = "3 млрд просмотров" };
        Assert.True(DefaultBrowser.Rank(both, "кошки собаки", 5) > DefaultBrowser.Rank(one, "кошки собаки", 0));
        var many = new DefaultBrowser.Video { title = "Кошки", meta = "1 234 567 views" };
        var few = new DefaultBrowser.Video { title = "Кошки", meta = "500 тыс. просмотров" };
        Assert.Equal(5 + Math.Log10(1234568) * 0.18 + 1.5, DefaultBrowser.Rank(many, "кошки", 0), 6);
        Assert.Equal(5 + Math.Log10(500001) * 0.18 + 1.5, DefaultBrowser.Rank(few, "кошки", 0), 6);
        Assert.Equal(1.5, DefaultBrowser.Rank(new DefaultBrowser.Video { title = "x" }, "!!!", 0), 6);
    }

    [Fact]
    public void ProgramNamesResolveExactlyBySoundOrNotWhenAmbiguous() {
        Assert.Equal("calc.exe", DesktopApps.Resolve("Калькулятор"));
        Assert.Equal("calc.exe", DesktopApps.Resolve("калькулятор виндовс"));
        Assert.Equal("calc.exe", DesktopApps.Resolve("kalkulyator"));
        Assert.Equal("mspaint.exe", DesktopApps.Resolve("паинт"));
        Assert.EndsWith("Хром-бета.exe", DesktopApps.Resolve("хром бета"));
        Assert.EndsWith("Диспетчер-задач.exe", DesktopApps.Resolve("диспетчер задач"));
        Assert.Null(DesktopApps.Resolve("хром"));
        Assert.Null(DesktopApps.Resolve("фотошоп"));
    }
}
