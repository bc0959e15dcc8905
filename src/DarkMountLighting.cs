using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// The lighting protocol this program speaks; it is its own, not one published for the keyboard.
// The keyboard (USB 373F:0001) has a typing interface and a vendor-defined one (usage page 0xFF00 or
// above); lighting uses feature reports of 8 bytes with report ID 0x06 on the vendor-defined interface.
//   request, sent:    06 command value 00 00 00 00 00
//                     command 01 asks for the state, command 02 sets it to value (00 off, 01 on)
//   reply, got after: 06 command state 00 00 00 00 00
//                     command echoes the request's, state is 00 (off) or 01 (on)
internal static class DarkMountLighting {
    private const byte ReportId = 0x06, GetState = 0x01, SetState = 0x02;
    private const int ReportLength = 8;

    // HIDAPI 0.15.0's hid_device_info, up to the fields read here.
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfo {
        public IntPtr Path;
        public ushort VendorId, ProductId;
        public IntPtr SerialNumber;
        public ushort ReleaseNumber;
        public IntPtr Manufacturer, Product;
        public ushort UsagePage, Usage;
        public int InterfaceNumber;
        public IntPtr Next;
    }

    public static Dictionary<string, object> Execute(string command) {
        if (command != "read" && command != "on" && command != "off" && command != "toggle")
            throw new ArgumentException("Unknown lighting command: " + command);
        EmbeddedHid.EnsureLoaded();
        try {
            return Apply(command);
        } catch (IOException exception) {
            return new Dictionary<string, object> { { "available", false }, { "error", exception.Message } };
        }
    }

    // Kept apart from Execute, which Mono compiles before the library is written (see EmbeddedHid).
    private static Dictionary<string, object> Apply(string command) {
        IntPtr device = Open();
        try {
            bool enabled = Query(device, GetState, 0);
            if (command != "read") {
                Query(device, SetState, (byte)((command == "toggle" ? !enabled : command == "on") ? 1 : 0));
                enabled = Query(device, GetState, 0);
            }
            return new Dictionary<string, object> { { "available", true }, { "enabled", enabled } };
        } finally {
            EmbeddedHid.hid_close(device);
        }
    }

    public static void SelfTest() {
        byte[] request = Request(SetState, 1);
        if (request.Length != ReportLength || request[0] != ReportId || request[1] != SetState || request[2] != 1)
            throw new InvalidOperationException("Self-test: the lighting request is malformed.");
        if (!State(GetState, Request(GetState, 1)) || State(SetState, Request(SetState, 0)))
            throw new InvalidOperationException("Self-test: a lighting reply was misread.");
        try { State(SetState, Request(GetState, 1)); } catch (IOException) { return; }
        throw new InvalidOperationException("Self-test: a reply to another command was accepted.");
    }

    private static byte[] Request(byte command, byte value) {
        byte[] report = new byte[ReportLength];
        report[0] = ReportId; report[1] = command; report[2] = value;
        return report;
    }

    private static bool State(byte command, byte[] reply) {
        if (reply[0] != ReportId || reply[1] != command)
            throw new IOException("The keyboard answered a different lighting command.");
        return reply[2] != 0;
    }

    private static IntPtr Open() {
        IntPtr devices = EmbeddedHid.hid_enumerate(0x373F, 0x0001);
        try {
            for (IntPtr item = devices; item != IntPtr.Zero; ) {
                DeviceInfo info = (DeviceInfo)Marshal.PtrToStructure(item, typeof(DeviceInfo));
                if (info.UsagePage >= 0xFF00) {
                    IntPtr device = EmbeddedHid.hid_open_path(info.Path);
                    if (device == IntPtr.Zero) throw Failure(IntPtr.Zero, "The keyboard's lighting interface could not be opened.");
                    return device;
                }
                item = info.Next;
            }
        } finally {
            EmbeddedHid.hid_free_enumeration(devices);
        }
        throw new IOException("The keyboard (USB 373F:0001) is not connected.");
    }

    private static bool Query(IntPtr device, byte command, byte value) {
        byte[] report = Request(command, value);
        if (EmbeddedHid.hid_send_feature_report(device, report, (UIntPtr)report.Length) < 0)
            throw Failure(device, "The lighting command could not be sent.");
        report = Request(0, 0);
        if (EmbeddedHid.hid_get_feature_report(device, report, (UIntPtr)report.Length) < 0)
            throw Failure(device, "The keyboard did not answer the lighting command.");
        return State(command, report);
    }

    // hid_error's text where HIDAPI gives one, else the plain message.
    private static IOException Failure(IntPtr device, string message) {
        string error = Marshal.PtrToStringUni(EmbeddedHid.hid_error(device));
        return new IOException(string.IsNullOrEmpty(error) ? message : error);
    }
}
