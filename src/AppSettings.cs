/*
 * Keeps one saved choice, whether to follow monitor power, as a small JSON object in the data
 * folder. Every read parses the whole file again, and every write replaces the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

internal static class AppSettings {
    private static string SettingsFile { get { return Path.Combine(AppFiles.Root, "settings.json"); } }

    // Follows monitor power until the user saves another choice; an unreadable file counts as unsaved.
    public static bool FollowMonitor {
        get {
            try {
                Dictionary<string, object> settings = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile));
                object follow;
                // A missing key and a non-bool value both count as true. For example,
                // {"followMonitor":"no"} reads as true.
                return !settings.TryGetValue("followMonitor", out follow) || !(follow is bool) || (bool)follow;
            } catch { return true; }
        }
        set {
            // On the first save the folder may not exist yet, and writing the file would fail
            // without it.
            Directory.CreateDirectory(AppFiles.Root);
            File.WriteAllText(SettingsFile, new JavaScriptSerializer().Serialize(new { followMonitor = value }));
        }
    }
}
