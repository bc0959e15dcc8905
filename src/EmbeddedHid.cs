using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The program carries HIDAPI inside itself and writes it beside itself, where the DLL search looks first.
internal static class EmbeddedHid {
    private const string Library = "hidapi.dll";
    private static readonly object gate = new object();
    private static bool loaded;

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int hid_init();
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr hid_enumerate(ushort vendorId, ushort productId);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void hid_free_enumeration(IntPtr devices);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr hid_open_path(IntPtr path);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void hid_close(IntPtr device);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int hid_send_feature_report(IntPtr device, byte[] data, UIntPtr length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int hid_get_feature_report(IntPtr device, byte[] data, UIntPtr length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr hid_error(IntPtr device);

    public static byte[] VerifiedBytes() {
        using (Stream stream = AppFiles.Resource("BranoNixTaskToggle.hidapi.dll"))
        using (MemoryStream bytes = new MemoryStream()) {
            stream.CopyTo(bytes);
            if (bytes.Length == 0) throw new InvalidOperationException("The embedded HIDAPI library is empty.");
            return bytes.ToArray();
        }
    }

    public static void EnsureLoaded() {
        lock (gate) {
            if (loaded) return;
            byte[] bytes = VerifiedBytes();
            string path = Path.Combine(Path.GetDirectoryName(typeof(EmbeddedHid).Assembly.Location), Library);
            // A file that already holds the same library is left alone: it may be loaded by another instance.
            if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(bytes)) File.WriteAllBytes(path, bytes);
            if (Initialize() != 0) throw new InvalidOperationException("HIDAPI could not be initialized.");
            loaded = true;
        }
    }

    // Mono binds a DllImport when it compiles the calling method, so the first call stands apart from
    // the code that writes the library.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Initialize() { return hid_init(); }
}
