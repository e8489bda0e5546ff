/*
 * Works out whether a browser name refers to Edge, and which browser handles https links.
 * CurrentName reads the https UserChoice ProgId from the current user's registry, then from the
 * machine's, and maps it to a display name.
 */
using Microsoft.Win32;

namespace IxroRia {
    internal static partial class DefaultBrowser {
        internal static bool IsEdge(string name) {
            // Null becomes empty, spaces are removed and case is lowered, so "Microsoft Edge"
            // becomes "microsoftedge"; any result containing "edge" counts.
            string value = (name ?? "").Replace(" ", "").ToLowerInvariant();
            return value == "msedge" || value == "microsoftedge" || value.Contains("edge");
        }

        internal static string CurrentName() {
            try {
                using (RegistryKey selected = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice"))
                using (RegistryKey machine = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice")) {
                    // The machine key is read only when the user key is missing entirely, not when
                    // the user key merely lacks a ProgId.
                    object progId = selected == null ? (machine == null ? null : machine.GetValue("ProgId")) : selected.GetValue("ProgId");
                    string value = progId == null ? "" : progId.ToString();
                    if (value.Contains("ChromeHTML")) {
                        return "Google Chrome";
                    }
                    if (value.Contains("MSEdgeHTM")) {
                        return "Microsoft Edge";
                    }
                    if (value.Contains("FirefoxURL")) {
                        return "Firefox";
                    }
                }
            } catch {
            }
            // Unknown ProgIds and any registry exception both give an empty string.
            return "";
        }
    }
}
