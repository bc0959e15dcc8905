/*
 * Creates a hidden native window and registers it for console display power notifications. Each
 * change is then reported to the supplied callback as on or off. The callback runs inside WndProc,
 * on whichever thread pumps this window's messages. Registered tells callers whether registration
 * worked. If it failed, the window still exists but never receives these events. Dispose
 * unregisters first and only then destroys the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// A hidden window that Windows tells when the console display turns on or off.
internal sealed class KeyboardDisplayMonitor : NativeWindow, IDisposable {
    private const int WM_POWERBROADCAST = 0x0218;
    private const int PBT_POWERSETTINGCHANGE = 0x8013;
    private static readonly Guid ConsoleDisplayState = new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerBroadcastSetting {
        public Guid PowerSetting;
        public int DataLength;
        public int Data;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid setting, int flags);
    [DllImport("user32.dll")]
    private static extern bool UnregisterPowerSettingNotification(IntPtr handle);

    private readonly Action<bool> displayChanged;
    private IntPtr notification;

    public KeyboardDisplayMonitor(Action<bool> displayChanged) {
        this.displayChanged = displayChanged;
        // The handle must exist before registering, because the notifications are addressed to it.
        CreateHandle(new CreateParams { Caption = "Keyboard lighting display monitor" });
        Guid setting = ConsoleDisplayState;
        // A flags value of 0 tells Windows the recipient is a window handle. A zero result means
        // registration failed.
        notification = RegisterPowerSettingNotification(Handle, ref setting, 0);
    }

    public bool Registered { get { return notification != IntPtr.Zero; } }

    protected override void WndProc(ref Message m) {
        if (m.Msg == WM_POWERBROADCAST && m.WParam.ToInt32() == PBT_POWERSETTINGCHANGE) {
            PowerBroadcastSetting setting =
                (PowerBroadcastSetting)Marshal.PtrToStructure(m.LParam, typeof(PowerBroadcastSetting));
            // The display is off at 0, on at 1 and dimmed, which is still on, at 2.
            if (setting.PowerSetting == ConsoleDisplayState) displayChanged(setting.Data != 0);
        }
        // Every message, whether handled here or not, still reaches default processing.
        base.WndProc(ref m);
    }

    public void Dispose() {
        if (notification != IntPtr.Zero) UnregisterPowerSettingNotification(notification);
        // Cleared so that a second Dispose does not unregister the same handle again.
        notification = IntPtr.Zero;
        DestroyHandle();
    }
}
