/*
 * Unpacks a zip embedded in the assembly into a folder under Program.Root and points failed loads
 * of the two WebView2 assemblies at that folder. It also reads single WAV entries from a second
 * embedded zip on demand.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace IxroRia {
  internal static class Bundles {
    private static readonly object gate = new object();

    internal static void Configure() {
      // The handler only fires when normal resolution fails. Any other name returns null, so those
      // failures stay unchanged.
      AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {   var name = new AssemblyName(e.Name).Name;
            if (name != "Microsoft.Web.WebView2.Core" &&
                name != "Microsoft.Web.WebView2.WinForms") return null;
            return Assembly.LoadFrom(Path.Combine(BrowserDir(), name + ".dll")); };
    }

    // Распаковывает встроенный браузер один раз и возвращает его папку.
    internal static string BrowserDir() {
      lock (gate) {
        var dir = Path.Combine(Program.Root, "webview-3405");
        if (Directory.Exists(dir)) return dir;
        Directory.CreateDirectory(Program.Root);
        // Extraction goes to a unique temporary folder and is then moved, so dir appears only when
        // complete.
        var tmp = dir + "-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(tmp);
        try {
          using (var st = typeof(Bundles).Assembly
                .GetManifestResourceStream("lorvitor.browser"))
          using (var zip = new ZipArchive(st)) zip.ExtractToDirectory(tmp);
          // The lock covers only this process, so an IOException is ignored if dir already exists.
          try { Directory.Move(tmp, dir); }
          catch (IOException) { if (!Directory.Exists(dir)) throw; }
        } finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
        return dir;
      }
    }

    internal static byte[] Clip(string name) {
      using (var st = typeof(Bundles).Assembly
            .GetManifestResourceStream("lorvitor.spoken"))
      using (var zip = new ZipArchive(st)) {
        // For example, "hello" looks up "hello.wav".
        var entry = zip.GetEntry(name + ".wav") ??
          throw new IOException("Нет озвучки.");
        using (var ms = new MemoryStream()) {
          // The archive is reopened on each call, and the whole entry is copied into memory.
          using (var src = entry.Open()) src.CopyTo(ms);
          return ms.ToArray();
        }
      }
    }
  }
}
