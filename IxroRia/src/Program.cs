/*
 * Runs a tray-only assistant with no main window. Main configures bundles, restores assistant
 * state, then builds a notify icon whose menu offers sign-in, sign-out, the program picker, the
 * site prompt and exit. A WakeListener watching the shared folder hands each command to
 * DesktopAssistant.Dispatch on the UI thread. ActionCall and WakeAction are the entry points for
 * work that Dispatch passes on.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxroRia {
    static class Program {
        /// <summary>
        /// The folder shared with LORVITOR WORK, which reads desktop-session.bin from here.
        /// </summary>
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVITOR");
        [DllImport("user32.dll", SetLastError = true)] static extern bool LockWorkStation();

        /// <summary>
        /// Local actions that Dispatch confirms first; errors reach Dispatch, which reports them.
        /// </summary>
        internal static void ActionCall(string name, string argument) {
            if (name == "find") LocalIntent.SearchFiles(argument);
            else if (name == "snip") Process.Start(new ProcessStartInfo("ms-screenclip:") { UseShellExecute = true });
            else if (name == "lock") LockWorkStation();
        }

        /// <summary>
        /// Commands that Dispatch does not handle itself: the program picker, the site prompt, or a
        /// program name.
        /// </summary>
        internal static void WakeAction(string cmd) {
            // "ask" opens an empty picker, while "pick:" passes the text after its five-character
            // prefix, so "pick:notepad" gives "notepad". Any open picker is closed first.
            if (cmd == "ask" || cmd.StartsWith("pick:")) { DesktopApps.ClosePicker(); DesktopApps.Pick(cmd == "ask" ? "" : cmd.Substring(5)); return; }
            // The "editsite:" prefix is nine characters, so the rest becomes the suggested
            // address.
            if (cmd == "asksite" || cmd.StartsWith("editsite:")) { Sites.ClosePrompt(); Sites.Ask(cmd == "asksite" ? "" : cmd.Substring(9)); return; }
            string target = DesktopApps.Resolve(cmd);
            // A name that does not resolve opens the picker prefilled with it.
            if (target != null) DesktopApps.OpenTarget(target); else DesktopApps.Pick(cmd);
        }

        [STAThread]
        static void Main() {
            Bundles.Configure();
            Application.EnableVisualStyles();
            DesktopAssistant.Restore();
            // Created on the main thread so that posted callbacks run Dispatch and balloon tips on
            // that thread, whatever thread the listener calls from.
            var ui = new WindowsFormsSynchronizationContext();
            var menu = new ContextMenuStrip();
            var icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Нокс", ContextMenuStrip = menu, Visible = true };
            DesktopAssistant.Notice = text => icon.ShowBalloonTip(8000, "Нокс", text, ToolTipIcon.Info);
            var listener = new WakeListener(Root, command => ui.Post(_ => DesktopAssistant.Dispatch(command), null),
                status => { if (status != null) ui.Post(_ => icon.ShowBalloonTip(8000, "Нокс", status, ToolTipIcon.Warning), null); });
            menu.Items.Add("Войти в аккаунт…", null, (s, e) => DesktopAssistant.Connect());
            menu.Items.Add("Выйти из аккаунта", null, (s, e) => DesktopAssistant.Logout());
            menu.Items.Add("Открыть приложение…", null, (s, e) => DesktopApps.Pick());
            menu.Items.Add("Открыть сайт…", null, (s, e) => Sites.Ask());
            // The listener is stopped and the icon hidden before the message loop ends, so no tray
            // icon stays behind.
            menu.Items.Add("Выход", null, (s, e) => { listener.Dispose(); icon.Visible = false; Application.Exit(); });
            // Runs without a form until Application.Exit is called.
            Application.Run();
        }
    }
}
