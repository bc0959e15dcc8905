/*
 * Turns launch at sign-in on or off by writing or removing one value under the current user's Run
 * key. The executable path is quoted so that spaces in it survive.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class AppStartup {
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "BranoNixTaskToggle";

    private static string Command { get { return "\"" + Application.ExecutablePath + "\""; } }

    // A value left behind by a copy of the program elsewhere does not count as enabled.
    public static bool IsEnabled() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) {
            // The comparison ignores case, so a stored path that differs only in letter case still
            // counts as enabled.
            return key != null &&
                   string.Equals(key.GetValue(Name) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void Set(bool enabled) {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
            // When disabling, DeleteValue is told not to throw if the value is already gone.
            if (enabled) key.SetValue(Name, Command);
            else key.DeleteValue(Name, false);
        }
    }
}
