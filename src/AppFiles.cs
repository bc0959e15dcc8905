/*
 * Finds the per-user data folder and the status file inside it, and reads resources built into the
 * assembly. A missing resource raises an exception instead of returning a null stream.
 */
using System;
using System.IO;

internal static class AppFiles {
    public static string Root {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BranoNixTaskToggle");
        }
    }

    public static string Status { get { return Path.Combine(Root, "status.json"); } }

    public static Stream Resource(string name) {
        Stream stream = typeof(AppFiles).Assembly.GetManifestResourceStream(name);
        if (stream == null) throw new InvalidOperationException("This build does not contain " + name + ".");
        return stream;
    }

    public static string ResourceText(string name) {
        // Disposing the reader also closes the resource stream, so callers get the text without
        // having to own a stream.
        using (StreamReader reader = new StreamReader(Resource(name))) return reader.ReadToEnd();
    }
}
