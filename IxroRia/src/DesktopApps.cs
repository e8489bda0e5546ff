/*
 * Builds a case-insensitive map from spoken or typed application names to launch targets (exe
 * paths, shortcut files, the YouTube URL or shell:AppsFolder ids) and starts whichever target a
 * name resolves to. The map is filled lazily on first use from built-in entries, Start menu and
 * desktop shortcuts, App Paths registry keys, user-saved programs and the shell Apps folder, then
 * Cyrillic aliases are attached. Resolve tries an exact normalized lookup, rescans at most every
 * 45 seconds on a miss, then falls back to a phonetic match that must be unique. Pick shows a
 * single-instance window for choosing or adding a program. Every read or write of the two
 * dictionaries happens under the gate lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxroRia {
internal static class DesktopApps {
    /// <summary>
    /// Maps a normalized name to its launch target; a rescan never clears it, so entries are only
    /// added or overwritten.
    /// </summary>
    private static readonly Dictionary<string,string> targets =
        new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a normalized speech name to the normalized name whose target it shares.
    /// </summary>
    private static readonly Dictionary<string,string> spoken =
        new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    private static readonly object gate=new object();
    private static bool ready;
    /// <summary>
    /// Time of the last Populate; Resolve uses it to throttle rescans to one per 45 seconds.
    /// </summary>
    private static DateTime scanned;
    /// <summary>
    /// The open picker form or null; it keeps Pick to one window and is cleared in FormClosed.
    /// </summary>
    private static Form picker;
    internal const string YouTube="https://www.youtube.com/";

    /// <summary>
    /// Trims, lowercases, folds ё into е and collapses runs of whitespace, hyphens, underscores and
    /// dots into one space, so "OBS.Studio" and "obs  studio" both become "obs studio".
    /// </summary>
    internal static string Normalize(string name){
        return Regex.Replace(name.Trim().ToLowerInvariant().Replace('ё','е'),@"[\s\-_.]+"," ");
    }
    /// <summary>
    /// Builds a rough phonetic key: each letter found in the Cyrillic alphabet string is replaced
    /// by the entry at the same index in l and other characters are kept. The spelling folds then
    /// run in order; "sch" must be folded before "c" becomes "k", or it would end up as "skh".
    /// Example: "Firefox" gives "firefoks".
    /// </summary>
    private static string SoundKey(string value){
        string[] l={"a","b","v","g","d","e","e","zh","z","i","i","k","l","m","n","o","p","r","s","t","u","f","h","ts","ch","sh","sh","","i","","e","yu","ya"};
        var b=new System.Text.StringBuilder();
        foreach(char ch in Normalize(value)){ int i="абвгдеёжзийклмнопрстуфхцчшщъыьэюя".IndexOf(ch); b.Append(i<0?ch.ToString():l[i]); }
        return b.ToString().Replace("sch","sh").Replace("ph","f").Replace("ck","k").Replace("oo","u").Replace("x","ks").Replace("c","k").Replace("w","v").Replace("y","i");
    }
    /// <summary>
    /// Returns the keys whose sound equals the query's or begins with it plus a space, so "obs"
    /// matches "obs studio". Queries under two sound characters match nothing; each call recomputes
    /// SoundKey for every key.
    /// </summary>
    private static string[] Matches(string name){
        string sound=SoundKey(name); if(sound.Length<2) return new string[0];
        return targets.Keys.Where(k=>SoundKey(k)==sound||SoundKey(k).StartsWith(sound+" ",StringComparison.Ordinal)).ToArray();
    }
    private static void Register(string name,string target,params string[] aliases){
        // The first target registered for a name wins, while aliases always overwrite and are
        // pointed at that name's current target.
        string n=Normalize(name); if(!targets.ContainsKey(n)) targets[n]=target;
        foreach(string alias in aliases){ string a=Normalize(alias); targets[a]=targets[n]; spoken[a]=n; }
        // Only names of one to five purely Cyrillic words become speech names by themselves; other
        // names need an alias to be spoken.
        if(Regex.IsMatch(n,@"^[а-я]+( [а-я]+){0,4}$")) spoken[n]=n;
    }
    /// <summary>
    /// Attaches the aliases to the first candidate name already registered and stops; if none is
    /// registered, nothing happens.
    /// </summary>
    private static void Alias(string[] names,params string[] aliases){
        foreach(string name in names){ string target;
            if(targets.TryGetValue(Normalize(name),out target)){ Register(name,target,aliases); break; }
        }
    }
    /// <summary>
    /// Walks folders depth-first with an explicit stack; when recursive is false only root's own
    /// shortcuts are read.
    /// </summary>
    private static void Shortcuts(string root,bool recursive=true){
        if(!Directory.Exists(root)) return;
        var pending=new Stack<string>(); pending.Push(root);
        while(pending.Count>0){
            string folder=pending.Pop();
            try {
                foreach(string file in Directory.GetFiles(folder,"*.lnk")){
                    string name=Path.GetFileNameWithoutExtension(file);
                    if(Usable(name)) Register(name,file);
                }
                if(!recursive) continue;
                foreach(string child in Directory.GetDirectories(folder)){
                    // Reparse points such as junctions are not followed, which keeps the walk from
                    // looping or leaving the tree.
                    if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0) pending.Push(child);
                }
            } catch(UnauthorizedAccessException){} catch(IOException){}
        }
    }
    /// <summary>
    /// Rejects blank names and names that look like uninstallers, installers, repair tools or
    /// documentation.
    /// </summary>
    private static bool Usable(string name){
        return !string.IsNullOrWhiteSpace(name) &&
            !Regex.IsMatch(name,@"uninstall|удален|удали[тт]|деинстал|setup|installer|установщик|repair|remove|documentation|readme",RegexOptions.IgnoreCase);
    }
    private static bool Executable(string path){
        return !string.IsNullOrEmpty(path) && Path.IsPathRooted(path) &&
            path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase) && File.Exists(path);
    }
    /// <summary>
    /// Registers each App Paths entry by its exe name and by its file description, using the key's
    /// default value with environment variables expanded and quotes stripped.
    /// </summary>
    private static void Registered(RegistryHive hive,RegistryView view){
        using(RegistryKey baseKey=RegistryKey.OpenBaseKey(hive,view))
        using(RegistryKey root=baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths")){
            if(root==null) return;
            foreach(string entry in root.GetSubKeyNames()){
                if(!entry.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) continue;
                using(RegistryKey key=root.OpenSubKey(entry)){
                    if(key==null) continue;
                    string path=Environment.ExpandEnvironmentVariables(Convert.ToString(key.GetValue(null))).Trim('"');
                    if(!Executable(path)) continue;
                    string name=Path.GetFileNameWithoutExtension(entry);
                    if(Usable(name)) Register(name,path);
                    try {
                        string description=FileVersionInfo.GetVersionInfo(path).FileDescription;
                        if(Usable(description)) Register(description,path);
                    } catch(IOException){}
                }
            }
        }
    }
    /// <summary>
    /// The order matters because Register keeps the first target: built-ins outrank shortcuts,
    /// saved user programs overwrite explicitly, and Alias runs last so its candidate names already
    /// exist.
    /// </summary>
    private static void Populate(){
        Register("YouTube",YouTube,"ютуб","ютюб","ю туб","ю тюб","ютубчик","туб");
        Register("калькулятор",Path.Combine(Environment.SystemDirectory,"calc.exe"),"калькулятор виндовс","calculator");
        Register("блокнот",Path.Combine(Environment.SystemDirectory,"notepad.exe"),"ноутпад");
        Register("проводник",Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"));
        Register("диспетчер задач",Path.Combine(Environment.SystemDirectory,"Taskmgr.exe"));
        Register("Paint",Path.Combine(Environment.SystemDirectory,"mspaint.exe"),"пейнт","паинт");
        Shortcuts(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        Shortcuts(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms));
        Shortcuts(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),false);
        Shortcuts(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),false);
        // Both hives and both registry views are read so 32-bit and 64-bit installs are found; an
        // access error skips only that hive and view.
        foreach(RegistryHive hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})
        foreach(RegistryView view in new[]{RegistryView.Registry64,RegistryView.Registry32}){
            try { Registered(hive,view); }
            catch(UnauthorizedAccessException){}
            catch(System.Security.SecurityException){}
        }
        using(RegistryKey saved=Registry.CurrentUser.OpenSubKey(@"Software\LORVITOR\Applications")){
            if(saved!=null) foreach(string name in saved.GetValueNames()){
                string path=Convert.ToString(saved.GetValue(name));
                // Programs the user added in the picker are reloaded here, with the name also
                // given as an alias so it becomes a speech name even when it is not Cyrillic.
                // Like the picker, the saved target overwrites any earlier one of that name.
                if(Executable(path)){ targets[Normalize(name)]=path; Register(name,path,name); }
            }
        }
        // The shell Apps folder is read through late-bound COM; any COM or binding failure drops
        // this whole source without affecting the rest.
        try {
            dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            dynamic apps=shell.NameSpace("shell:AppsFolder");
            if(apps!=null) foreach(dynamic item in apps.Items()){
                string name=(string)item.Name;
                string appId=Convert.ToString(item.ExtendedProperty("System.AppUserModel.ID"));
                // App ids containing slashes, colons, quotes or line breaks are skipped, keeping
                // the built shell path to one plain segment.
                if(Usable(name) && !string.IsNullOrEmpty(appId) && !Regex.IsMatch(appId,@"[\\/:""\r\n]"))
                    Register(name,@"shell:AppsFolder\"+appId);
            }
        } catch(COMException){} catch(NotImplementedException){} catch(Microsoft.CSharp.RuntimeBinder.RuntimeBinderException){}
        Alias(new[]{"Google Chrome","Chrome"},"хром","гугл хром","гул хром");
        Alias(new[]{"Microsoft Edge"},"эдж","эдж браузер","майкрософт эдж");
        Alias(new[]{"Яндекс Браузер","Yandex Browser","Yandex","Яндекс"},"яндекс браузер","яндекс");
        Alias(new[]{"Mozilla Firefox","Firefox"},"файрфокс","мазила","мозилла");
        Alias(new[]{"Telegram Desktop","Telegram"},"телеграм","телеграмм","телеграм десктоп");
        Alias(new[]{"Discord"},"дискорд");
        Alias(new[]{"Steam"},"стим");
        Alias(new[]{"Spotify"},"спотифай");
        Alias(new[]{"Visual Studio Code"},"вижуал студио код","ви эс код");
        Alias(new[]{"Microsoft Word","Word"},"ворд");
        Alias(new[]{"Microsoft Excel","Excel"},"эксель");
        Alias(new[]{"OBS Studio","OBS Studio (64bit)"},"о бэ эс","обс");
    }
    /// <summary>
    /// Callers must already hold gate; Populate runs only once here, later rescans come from
    /// Resolve.
    /// </summary>
    private static void Ensure(){
        if(ready) return;
        Populate(); scanned=DateTime.UtcNow; ready=true;
    }
    internal static Dictionary<string,string> SpeechNames(){
        // A copy is returned so callers never touch the shared dictionary outside the lock.
        lock(gate){ Ensure(); return new Dictionary<string,string>(spoken,StringComparer.OrdinalIgnoreCase); }
    }
    internal static string Resolve(string name){
        lock(gate){
            Ensure();
            string key=Normalize(name),target;
            if(targets.TryGetValue(key,out target)) return target;
            // A miss triggers a full rescan only when the last one is over 45 seconds old, picking
            // up newly installed programs.
            if((DateTime.UtcNow-scanned).TotalSeconds>45){ Populate(); scanned=DateTime.UtcNow; }
            if(targets.TryGetValue(key,out target)) return target;
            // At most two distinct targets are taken: exactly one means an unambiguous phonetic
            // match; zero or two yield null.
            string[] close=Matches(key).Select(k=>targets[k]).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
            return close.Length==1 ? close[0] : null;
        }
    }
    internal static void OpenTarget(string target){
        // Apps folder ids are started through Shell.Application; everything else uses shell
        // execute so shortcuts, URLs and exes all open.
        if(target.StartsWith(@"shell:AppsFolder\",StringComparison.Ordinal)){
            dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
            shell.ShellExecute(target);
        } else Process.Start(new ProcessStartInfo(target){UseShellExecute=true});
    }
    internal static void ClosePicker(){
        // Closing raises FormClosed, which resets picker.
        if(picker!=null) picker.Close();
    }
    internal static void Pick(string initial="",bool modal=false){
        if(picker!=null){ picker.Activate(); return; }
        var form=new Form{Text="Нокс · Запуск приложения",ClientSize=new Size(390,125),StartPosition=FormStartPosition.CenterScreen,
            FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false};
        var label=new Label{Text="Какое приложение открыть? Назови или выбери из списка.",Left=12,Top=12,Width=365,Height=32};
        var input=new ComboBox{Left=12,Top=45,Width=365,Sorted=true,AutoCompleteMode=AutoCompleteMode.SuggestAppend,
            AutoCompleteSource=AutoCompleteSource.ListItems};
        string[] close;
        lock(gate){ Ensure();
            close=Matches(initial);
            // When the initial text matches several programs only those are listed; otherwise
            // every known name is offered.
            foreach(string name in close.Length>1?close:targets.Keys.ToArray()) input.Items.Add(name); }
        if(close.Length>1) label.Text="Нашёл несколько программ. Выбери нужную.";
        input.Text=initial;
        var add=new Button{Left=12,Top=82,Width=164,Text="Выбрать файл .exe…"};
        add.Click+=delegate {
            using(var dialog=new OpenFileDialog{Filter="Приложения Windows (*.exe)|*.exe",CheckFileExists=true}){
                if(dialog.ShowDialog(form)!=DialogResult.OK || !Executable(dialog.FileName)) return;
                // An empty name falls back to the exe's file name; long names or ones with a
                // backslash are refused before anything is saved.
                string name=input.Text.Trim(); if(name.Length==0) name=Path.GetFileNameWithoutExtension(dialog.FileName);
                if(name.Length>100 || name.Contains("\\")){ label.Text="Введите короткое название программы."; return; }
                using(RegistryKey saved=Registry.CurrentUser.CreateSubKey(@"Software\LORVITOR\Applications"))
                    saved.SetValue(name,dialog.FileName);
                // The in-memory entry overwrites any existing one, the same way Populate reloads
                // saved programs.
                lock(gate){ targets[Normalize(name)]=dialog.FileName; spoken[Normalize(name)]=Normalize(name); }
                if(!input.Items.Contains(name)) input.Items.Add(name);
                input.Text=name; label.Text="Программа добавлена. Нажми «Открыть» для запуска.";
            }
        };
        var open=new Button{Left=268,Top=82,Width=109,Text="Открыть"};
        open.Click+=delegate {
            // Typed text goes through Resolve, so the rescan and phonetic fallback apply here too.
            string target=Resolve(input.Text);
            if(target==null){ label.Text="Выбери установленное приложение из списка."; return; }
            // A launch failure leaves the window open and shows the error text instead.
            try { OpenTarget(target); form.Close(); } catch(Exception error){ label.Text=error.Message; }
        };
        form.Controls.AddRange(new Control[]{label,input,add,open}); form.AcceptButton=open;
        form.FormClosed+=delegate {
            picker=null;
        };
        picker=form;
        // Modal mode blocks until closed and disposes the form; otherwise the window is shown and
        // the input focused.
        if(modal) using(form) form.ShowDialog();
        else { form.Show(); form.Activate(); input.Focus(); }
    }
}
}
