/*
 * Drives the tray context inside the test process. Each test first resets the saved follow choice
 * and turns the keyboard on, then starts a fresh context. It then polls the status file while
 * pumping messages itself. Private fields of the context are reached by reflection, both to click
 * menu items and to feed the display monitor a synthetic power message. Two auto-reset events
 * stand in for the toggle and exit signals. Stop releases the monitor's window before the context
 * is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Starts the tray as Main does, and runs its message loop until its status file shows what is awaited.
public class TrayTests : IDisposable {
    /// <summary>
    /// Auto-reset, so each Set releases a single wait and one toggle request is not seen twice.
    /// </summary>
    private readonly EventWaitHandle toggle = new EventWaitHandle(false, EventResetMode.AutoReset);
    private readonly EventWaitHandle exit = new EventWaitHandle(false, EventResetMode.AutoReset);
    private KeyboardLightingContext context;

    public TrayTests() {
        // Undoes whatever a previous test saved or switched, so every test starts following the
        // monitor with the lights on.
        AppSettings.FollowMonitor = true;
        DarkMountLighting.Execute("on");
    }

    public void Dispose() {
        Stop();
    }

    private void Start() {
        Stop();
        // Deleting the old status means WaitFor can only see files written by the new context.
        File.Delete(AppFiles.Status);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        context = new KeyboardLightingContext(toggle, exit, false);
    }

    // Mono's X11 driver fails to destroy a window that belongs to no Control, so the monitor's window is
    // let go of first; on Windows the monitor destroys it.
    private void Stop() {
        // Stop runs before each Start and again at disposal, so a null context means nothing has
        // been started yet.
        if (context == null) return;
        ((NativeWindow)Field("displayMonitor")).ReleaseHandle();
        context.Dispose();
    }

    private object Field(string name) {
        return typeof(KeyboardLightingContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(context);
    }

    private static Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> until) {
        // Fifteen seconds bounds every wait, and the assertion below fails the test once that time
        // is up.
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        while (true) {
            // The test owns the message loop, so pumping here is what lets the context's timers
            // and posted work run.
            Application.DoEvents();
            Dictionary<string, object> status = null;
            try {
                status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(AppFiles.Status));
            } catch (IOException) { }
            // States written while busy are skipped, so a test never accepts a result from partway
            // through an operation.
            if (status != null && !(bool)status["busy"] && until(status)) return status;
            Assert.True(DateTime.UtcNow < deadline, "The tray did not reach the awaited state.");
            Thread.Sleep(20);
        }
    }

    private static Func<Dictionary<string, object>, bool> Lights(bool on) {
        // The keyboard must also be available, so an unavailable status matches neither on nor
        // off.
        return status => (bool)status["available"] && (bool)status["enabled"] == on;
    }

    private ToolStripMenuItem Item(string text) {
        return ((NotifyIcon)Field("icon")).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(item => item.Text == text);
    }

    // Hands the monitor's window the message Windows sends when the console display changes.
    private void Display(int state) {
        NativeWindow monitor = (NativeWindow)Field("displayMonitor");
        // 24 bytes matches the struct: 16 for the GUID, 4 for the length and 4 for the data.
        IntPtr setting = Marshal.AllocHGlobal(24);
        Marshal.Copy(new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47").ToByteArray(), 0, setting, 16);
        // The data length is 4 because the data is a single int.
        Marshal.WriteInt32(setting, 16, 4);
        Marshal.WriteInt32(setting, 20, state);
        // Uses the same message and event codes that the monitor checks, so its WndProc takes the
        // power-setting branch.
        Message message = Message.Create(monitor.Handle, 0x0218, (IntPtr)0x8013, setting);
        object[] arguments = { message };
        // WndProc is protected, so it is reached by reflection. Invoke calls it virtually, which
        // runs the monitor's override.
        typeof(NativeWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(monitor, arguments);
        // The buffer is freed only after the call returns, because the monitor copies it with
        // PtrToStructure during the call.
        Marshal.FreeHGlobal(setting);
    }

    [Fact]
    public void StartReadsTheKeyboardAndWritesTheStatus() {
        Start();
        Dictionary<string, object> status = WaitFor(Lights(true));
        Assert.True((bool)status["followMonitor"]);
        Assert.True((bool)status["displayNotifications"]);
        Assert.NotEqual(0, Convert.ToInt64(status["powerWindow"]));
    }

    [Fact]
    public void AnAbsentKeyboardIsShownUnavailable() {
        // Set in this process before Start so the in-process stub sees it. It is cleared in
        // finally so that later tests find the keyboard again.
        Environment.SetEnvironmentVariable("KEYBOARD_STUB_ABSENT", "1");
        try {
            Start();
            Dictionary<string, object> status = WaitFor(s => !(bool)s["available"]);
            // When the keyboard cannot be read, enabled is null rather than false.
            Assert.Null(status["enabled"]);
            Assert.Equal("Keyboard lights: unavailable - right-click to retry", ((NotifyIcon)Field("icon")).Text);
        } finally { Environment.SetEnvironmentVariable("KEYBOARD_STUB_ABSENT", null); }
    }

    [Fact]
    public void ToggleEventSwitchesTheLightsAndExitEventEndsTheLoop() {
        Start();
        WaitFor(Lights(true));
        // Starting from on, one toggle is awaited as off.
        toggle.Set();
        WaitFor(Lights(false));
        bool ended = false;
        // ThreadExit is the sign that the exit event ended the loop. WaitFor keeps pumping
        // messages so this handler gets a chance to run.
        context.ThreadExit += (s, e) => ended = true;
        exit.Set();
        WaitFor(status => ended);
    }

    [Fact]
    public void LightsFollowTheDisplayPower() {
        Start();
        WaitFor(Lights(true));
        Display(0);
        // State 0 turns the lights off and is also recorded as displayOn false.
        WaitFor(status => Lights(false)(status) && (bool?)status["displayOn"] == false);
        // A toggle while the display is off keeps the lights off.
        ((ToolStripMenuItem)Field("toggleItem")).PerformClick();
        WaitFor(Lights(false));
        // State 2, dimmed, counts as on, so the lights come back on.
        Display(2);
        WaitFor(Lights(true));
    }

    [Fact]
    public void UncheckedFollowIsSavedAndIgnoresTheDisplay() {
        Start();
        WaitFor(Lights(true));
        Item("Follow monitor power").PerformClick();
        Display(0);
        // Had the display's state been queued, the lights would go off within a timer tick or two.
        DateTime later = DateTime.UtcNow.AddSeconds(1);
        // The wait only succeeds after one second has passed with the lights still on.
        Dictionary<string, object> status = WaitFor(s => DateTime.UtcNow > later && Lights(true)(s));
        Assert.False((bool)status["followMonitor"]);
        // The display's state is still recorded even though the lights ignore it.
        Assert.False((bool)status["displayOn"]);
        // A new context reads the saved choice from the settings file, so the item starts
        // unchecked.
        Start();
        Assert.False(Item("Follow monitor power").Checked);
        Assert.False((bool)WaitFor(Lights(true))["followMonitor"]);
    }

    [Fact]
    public void StartWithWindowsFollowsTheRunValue() {
        Start();
        // The Run value is written after the context started, so only a refresh when the menu
        // opens can show it checked.
        AppStartup.Set(true);
        ToolStripMenuItem startup = Item("Start with Windows");
        ContextMenuStrip menu = (ContextMenuStrip)startup.Owner;
        menu.Show(0, 0);
        Assert.True(startup.Checked);
        menu.Close();
        // One click clears both the check mark and the Run value.
        startup.PerformClick();
        Assert.False(startup.Checked);
        Assert.False(AppStartup.IsEnabled());
    }

    [Fact]
    public void AboutShowsTheHidapiLicense() {
        Start();
        string shown = null;
        // PerformClick returns only once the About form closes. This timer ticks while that form
        // is open, copies its text and closes it.
        using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 }) {
            closer.Tick += (s, e) => {
                Form about = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text.Contains("licenses"));
                if (about == null) return;
                // The form's first control holds the licence text.
                shown = about.Controls[0].Text;
                about.Close();
            };
            closer.Start();
            Item("About / licenses").PerformClick();
        }
        Assert.Contains("Redistribution and use in source and binary forms", shown);
    }
}
