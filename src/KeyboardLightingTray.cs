/*
 * Runs a tray icon that reads and switches keyboard lighting by passing command strings to
 * DarkMountLighting.Execute on a BackgroundWorker, and can follow monitor power. Main first
 * handles one-shot command-line modes. It then takes a per-user named mutex, so a later launch
 * signals the running instance through named auto-reset events instead of showing a second icon.
 * KeyboardLightingContext polls those events, queued monitor commands and a periodic read on a 250
 * ms timer. Every command passes through Begin, which marks the context busy until the worker's
 * completion handler parses the result dictionary and calls UpdateState; state changes are
 * mirrored to a JSON status file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class KeyboardLightingContext : ApplicationContext {
    /// <summary>
    /// Frees the native HICON that Bitmap.GetHicon creates in MakeIcon, which Icon.FromHandle does
    /// not take ownership of.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
    private readonly NotifyIcon icon;
    private readonly BackgroundWorker worker = new BackgroundWorker();
    private readonly System.Windows.Forms.Timer timer;
    private readonly EventWaitHandle toggleSignal;
    private readonly EventWaitHandle exitSignal;
    private readonly ToolStripMenuItem toggleItem;
    private readonly ToolStripMenuItem onItem;
    private readonly ToolStripMenuItem offItem;
    private readonly ToolStripMenuItem exitItem;
    private readonly ToolStripMenuItem restartItem;
    private readonly ToolStripMenuItem followItem;
    private readonly ToolStripMenuItem startupItem;
    private readonly KeyboardDisplayMonitor displayMonitor;
    /// <summary>
    /// busy stops Begin from starting the worker while it runs; available and enabled hold the last
    /// result; automaticOperation marks monitor-follow commands, whose failures are retried instead
    /// of shown in a balloon.
    /// </summary>
    private bool busy, available, enabled, disposed, automaticOperation;
    private bool followMonitor = true;
    /// <summary>
    /// displayOn is the last monitor state reported and stays null until the first report;
    /// pendingDisplay is a monitor-driven on/off command waiting for the timer to issue it.
    /// </summary>
    private bool? displayOn, pendingDisplay;
    /// <summary>
    /// Earliest time the timer may issue pendingDisplay; MinValue means at once, and a failed
    /// automatic command moves it 5 seconds ahead.
    /// </summary>
    private DateTime nextDisplayAttempt = DateTime.MinValue;
    private string operation = "read";
    /// <summary>
    /// lastRead drives the periodic read every 5 seconds; lastClick lets the tray handler ignore
    /// the second click of a double click.
    /// </summary>
    private DateTime lastRead = DateTime.MinValue;
    private DateTime lastClick = DateTime.MinValue;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public KeyboardLightingContext(EventWaitHandle toggle, EventWaitHandle exit, bool toggleAtStart) {
        toggleSignal = toggle;
        exitSignal = exit;
        ContextMenuStrip menu = new ContextMenuStrip();
        toggleItem = new ToolStripMenuItem("Toggle keyboard lights", null, (s, e) => Begin("toggle", false));
        onItem = new ToolStripMenuItem("Turn lights ON", null, (s, e) => Begin("on", false));
        offItem = new ToolStripMenuItem("Turn lights OFF", null, (s, e) => Begin("off", false));
        exitItem = new ToolStripMenuItem("Exit lighting icon", null, (s, e) => ExitThread());
        // The new copy gets --restart, which makes it wait up to 10 seconds for this instance's
        // mutex; ExitThread ends this loop so Main can release it.
        restartItem = new ToolStripMenuItem("Restart lighting icon", null, (s, e) => {
            try {
                Process.Start(new ProcessStartInfo {
                    FileName = Application.ExecutablePath,
                    Arguments = "--restart",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                ExitThread();
            } catch (Exception exception) {
                MessageBox.Show(exception.Message, "BranoNix DarkMount Lights");
            }
        });
        // Must run before followItem is built so its check mark shows the stored preference.
        LoadSettings();
        followItem = new ToolStripMenuItem("Follow monitor power") {
            Checked = followMonitor, CheckOnClick = true
        };
        // Turning follow on queues the current monitor state for immediate use; turning it off
        // clears any queued command.
        followItem.CheckedChanged += (s, e) => {
            followMonitor = followItem.Checked;
            pendingDisplay = followMonitor ? displayOn : null;
            nextDisplayAttempt = DateTime.MinValue;
            SaveSettings();
            WriteStatus();
        };
        startupItem = new ToolStripMenuItem("Start with Windows") {
            Checked = AppStartup.IsEnabled()
        };
        startupItem.Click += (s, e) => {
            try {
                AppStartup.Set(!startupItem.Checked);
                // Reads the setting back instead of assuming the flip worked.
                startupItem.Checked = AppStartup.IsEnabled();
            } catch (Exception exception) {
                MessageBox.Show(exception.Message, "BranoNix DarkMount Lights");
            }
        };
        ToolStripMenuItem about = new ToolStripMenuItem("About / licenses", null, (s, e) => ShowLicenses());
        menu.Items.AddRange(new ToolStripItem[] {
            toggleItem, onItem, offItem, new ToolStripSeparator(), followItem, startupItem, about,
            new ToolStripSeparator(), restartItem, exitItem
        });
        // Refreshed on every open because startup can also be changed with --startup-enable or
        // --startup-disable.
        menu.Opening += (s, e) => {
            startupItem.Checked = AppStartup.IsEnabled();
        };
        icon = new NotifyIcon {
            Icon = MakeIcon(null), Text = "Keyboard lights: reading state...", ContextMenuStrip = menu, Visible = true
        };
        icon.MouseClick += (s, e) => {
            if (e.Button != MouseButtons.Left) return;
            // A click inside the double-click interval of the last accepted click is dropped, so a
            // double click toggles once instead of twice back to the old state.
            if ((DateTime.UtcNow - lastClick).TotalMilliseconds < SystemInformation.DoubleClickTime) return;
            lastClick = DateTime.UtcNow;
            Begin("toggle", false);
        };
        worker.DoWork += (s, e) => { e.Result = DarkMountLighting.Execute((string)e.Argument); };
        // Results that arrive after Dispose are ignored. Any completion, even a failed one, resets
        // lastRead, so the next periodic read waits another 5 seconds.
        worker.RunWorkerCompleted += (s, e) => {
            if (disposed) return;
            busy = false;
            lastRead = DateTime.UtcNow;
            string error = e.Error == null ? null : e.Error.Message;
            if (e.Error == null) {
                Dictionary<string, object> result = (Dictionary<string, object>)e.Result;
                // A missing or non-bool key counts as false, and enabled is forced false whenever
                // the device is unavailable.
                available = result.ContainsKey("available") && result["available"] is bool &&
                            (bool)result["available"];
                enabled = available && result.ContainsKey("enabled") &&
                          result["enabled"] is bool && (bool)result["enabled"];
                // An unavailable result without an error key still gets a message, so the retry
                // and balloon logic below still runs.
                if (!available) {
                    error = result.ContainsKey("error")
                        ? Convert.ToString(result["error"])
                        : "Keyboard lighting is unavailable.";
                }
            } else {
                available = false;
            }
            UpdateState(error);
            // A failed monitor-follow command re-queues the current monitor state with a 5 second
            // delay. Retries therefore repeat for as long as errors persist.
            if (error != null && automaticOperation && followMonitor) {
                pendingDisplay = displayOn;
                nextDisplayAttempt = DateTime.UtcNow.AddSeconds(5);
            }
            // Only manual on, off or toggle failures raise a balloon; reads and automatic commands
            // show the error only through the tooltip.
            if (error != null && operation != "read" && !automaticOperation) {
                icon.ShowBalloonTip(5000, "Keyboard lighting", error, ToolTipIcon.Warning);
            }
        };
        // A repeated report of the same state is ignored. The state is recorded even while follow
        // is off, so enabling follow later can apply it.
        displayMonitor = new KeyboardDisplayMonitor(on => {
            if (displayOn.HasValue && displayOn.Value == on) return;
            displayOn = on;
            if (followMonitor) {
                pendingDisplay = on;
                nextDisplayAttempt = DateTime.MinValue;
            }
            WriteStatus();
        });
        // Without notifications displayOn stays null, so Begin never forces commands to off.
        if (!displayMonitor.Registered) {
            followItem.Enabled = false;
            followItem.Text = "Monitor-power notifications unavailable";
            icon.ShowBalloonTip(5000, "Keyboard lighting", "Windows display-power notifications could not be registered. Manual control remains available.", ToolTipIcon.Warning);
        }
        timer = new System.Windows.Forms.Timer { Interval = 250 };
        // Each tick checks, in order, the exit signal, a queued monitor command, the toggle signal
        // and the periodic read; at most one command starts. A toggle signal set while busy stays
        // set, because the auto-reset event is only consumed by a tick that is not busy.
        timer.Tick += (s, e) => {
            if (exitSignal.WaitOne(0)) ExitThread();
            else if (!busy && followMonitor && pendingDisplay.HasValue && DateTime.UtcNow >= nextDisplayAttempt) {
                bool on = pendingDisplay.Value;
                // Cleared before Begin, so after a failure the retry comes from the completion
                // handler.
                pendingDisplay = null;
                Begin(on ? "on" : "off", true);
            } else if (!busy && toggleSignal.WaitOne(0)) Begin("toggle");
            else if (!busy && (DateTime.UtcNow - lastRead).TotalSeconds >= 5) Begin("read");
        };
        timer.Start();
        Begin(toggleAtStart ? "toggle" : "read");
    }

    private void Begin(string command, bool automatic = false) {
        // A request made while busy is dropped, not queued; the timer's periodic checks run again
        // later.
        if (busy || disposed) return;
        // While following a dark monitor, toggle and on become off. For example, a tray click with
        // the screen off sends "off".
        if (followMonitor && displayOn == false && (command == "toggle" || command == "on"))
            command = "off";
        operation = command; automaticOperation = automatic; busy = true;
        icon.Text = command == "read" ? "Keyboard lights: checking..." : "Keyboard lights: applying...";
        // These stay disabled until UpdateState enables them again.
        toggleItem.Enabled = onItem.Enabled = offItem.Enabled = false;
        WriteStatus();
        worker.RunWorkerAsync(command);
    }

    private void UpdateState(string error) {
        // The new icon is set before the old one is disposed, so the NotifyIcon never holds a
        // disposed icon.
        Icon old = icon.Icon;
        icon.Icon = MakeIcon(available ? (bool?)enabled : null);
        old.Dispose();
        icon.Text = available
            ? "Keyboard lights: " + (enabled ? "ON - click to turn OFF" : "OFF - click to turn ON")
            : "Keyboard lights: unavailable - right-click to retry";
        toggleItem.Text = available && enabled ? "Turn lights OFF" : "Turn lights ON";
        toggleItem.Enabled = onItem.Enabled = offItem.Enabled = exitItem.Enabled = true;
        onItem.Checked = available && enabled;
        offItem.Checked = available && !enabled;
        WriteStatus();
    }

    private void LoadSettings() {
        followMonitor = AppSettings.FollowMonitor;
    }

    private void SaveSettings() {
        try {
            // A failed save only warns; the in-memory preference still applies for this session.
            AppSettings.FollowMonitor = followMonitor;
        } catch {
            icon.ShowBalloonTip(4000, "Keyboard lighting",
                "Could not save the monitor-follow preference.", ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Writes a per-process temp file, then replaces or moves it onto the status file so readers
    /// never see a half-written file. Every exception is swallowed.
    /// </summary>
    private void WriteStatus() {
        try {
            Directory.CreateDirectory(AppFiles.Root);
            string status = AppFiles.Status;
            string temporary = status + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(temporary, json.Serialize(new {
                processId = Process.GetCurrentProcess().Id,
                available,
                enabled = available ? (bool?)enabled : null,
                busy,
                iconVisible = icon.Visible,
                followMonitor,
                displayOn,
                displayNotifications = displayMonitor != null && displayMonitor.Registered,
                powerWindow = displayMonitor == null ? 0L : displayMonitor.Handle.ToInt64()
            }));
            if (File.Exists(status)) File.Replace(temporary, status, null);
            else File.Move(temporary, status);
        } catch {}
    }

    /// <summary>
    /// Draws a 32x32 keyboard: a body coloured violet for on, grey for off or goldenrod for
    /// unknown, two rows of six black keys and a space bar. For example, the last key in a row
    /// starts at x = 4 + 5*4 = 24.
    /// </summary>
    private static Icon MakeIcon(bool? enabled) {
        using (Bitmap bitmap = new Bitmap(32, 32))
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (SolidBrush brush = new SolidBrush(enabled.HasValue
            ? (enabled.Value ? Color.FromArgb(185, 160, 255) : Color.FromArgb(120, 125, 135))
            : Color.Goldenrod)) {
            graphics.Clear(Color.Transparent);
            graphics.FillRectangle(brush, 1, 7, 30, 19);
            for (int row = 0; row < 2; row++)
                for (int column = 0; column < 6; column++)
                    graphics.FillRectangle(Brushes.Black, 4 + column * 4, 10 + row * 5, 2, 3);
            graphics.FillRectangle(Brushes.Black, 9, 21, 14, 2);
            // Clone gives an Icon that no longer depends on this handle, so the handle can be
            // destroyed in finally.
            IntPtr handle = bitmap.GetHicon();
            try { return (Icon)Icon.FromHandle(handle).Clone(); }
            finally { DestroyIcon(handle); }
        }
    }

    /// <summary>
    /// ShowDialog runs a modal loop, during which the WinForms timer keeps ticking. The license
    /// resource uses LF line endings, which are converted to CRLF for the multiline TextBox.
    /// </summary>
    private static void ShowLicenses() {
        using (Form form = new Form {
            Text = "BranoNix DarkMount Lights - About / licenses",
            ClientSize = new Size(680, 480),
            StartPosition = FormStartPosition.CenterScreen })
        using (TextBox box = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill })
        {
            box.Text = "Unofficial standalone utility for Dark Mount (USB 373F:0001), Windows x64.\r\n" +
                "No Node.js, FixerAI, or IO Center installation is required.\r\n\r\n" +
                "HIDAPI 0.15.0: https://github.com/libusb/hidapi\r\n" +
                "Redistributed under the BSD-style license below.\r\n\r\n" +
                AppFiles.ResourceText("BranoNixTaskToggle.License").Replace("\n", "\r\n");
            form.Controls.Add(box); form.ShowDialog();
        }
    }

    protected override void Dispose(bool disposing) {
        // Set first so a late worker completion and Begin do nothing. The icon is hidden before
        // disposal so it leaves the tray.
        disposed = true;
        if (disposing) {
            timer.Stop(); timer.Dispose(); displayMonitor.Dispose(); icon.Visible = false;
            icon.Icon.Dispose(); icon.Dispose(); worker.Dispose();
        }
        base.Dispose(disposing);
    }
}

internal static class KeyboardLightingTrayProgram {
    [STAThread]
    private static int Main(string[] args) {
        // Checks the lighting logic, the embedded HID library and the license resource, then
        // prints a JSON summary.
        if (args.Length == 1 && args[0] == "--self-test") {
            try {
                DarkMountLighting.SelfTest();
                EmbeddedHid.VerifiedBytes(); EmbeddedHid.EnsureLoaded();
                if (!AppFiles.ResourceText("BranoNixTaskToggle.License").Contains("Redistribution"))
                    return 1;
                Console.WriteLine("{\"embeddedHid\":true,\"license\":true,\"standalone\":true}");
                return 0;
            } catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
        }
        if (args.Length == 1 && args[0].StartsWith("--diagnostic-")) {
            try {
                Console.WriteLine(new JavaScriptSerializer()
                    .Serialize(DarkMountLighting.Execute(args[0].Substring(13))));
                return 0;
            } catch (Exception exception) {
                Console.Error.WriteLine(exception.Message); return 1;
            }
        }
        if (args.Length == 1 && (args[0] == "--startup-enable" || args[0] == "--startup-disable")) {
            try {
                AppStartup.Set(args[0] == "--startup-enable"); return 0;
            } catch (Exception exception) {
                Console.Error.WriteLine(exception.Message); return 1;
            }
        }
        // Only no argument or exactly one of --toggle, --exit or --restart gets past this point.
        if (args.Length > 1 || (args.Length == 1 && args[0] != "--toggle" &&
            args[0] != "--exit" && args[0] != "--restart")) {
            Console.Error.WriteLine("Unknown application option."); return 1;
        }
        // The Local\ prefix plus the user's SID gives one tray instance per user in each session.
        string user = WindowsIdentity.GetCurrent().User.Value;
        const string namePrefix = @"Local\BranoNixTaskToggle.Tray.";
        bool created;
        using (Mutex instance = new Mutex(true, namePrefix + user, out created)) {
            bool toggleAtStart = Array.IndexOf(args, "--toggle") >= 0;
            bool exit = Array.IndexOf(args, "--exit") >= 0;
            bool restart = Array.IndexOf(args, "--restart") >= 0;
            // A restarting copy waits up to 10 seconds for the old instance to release the mutex.
            // An abandoned mutex means the old process ended without releasing it, which still
            // counts as acquired.
            if (!created && restart) {
                bool acquired;
                try { acquired = instance.WaitOne(10000); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired) { return 1; }
            } else if (!created) {
                // A later launch forwards --toggle or --exit to the running instance and exits; it
                // returns 1 if the event cannot be opened or set.
                if (toggleAtStart || exit) {
                    try {
                        using (EventWaitHandle signal = EventWaitHandle.OpenExisting(
                            namePrefix + (exit ? "Exit." : "Toggle.") + user)) {
                            signal.Set();
                        }
                    } catch { return 1; }
                }
                return 0;
            }
            // --exit with no instance running has nothing to stop.
            if (exit) return 0;
            // Only the mutex owner creates these events. Auto-reset means each Set is consumed by
            // exactly one WaitOne(0) in the timer.
            using (EventWaitHandle toggle = new EventWaitHandle(
                    false, EventResetMode.AutoReset, namePrefix + "Toggle." + user))
            using (EventWaitHandle exitSignal = new EventWaitHandle(
                    false, EventResetMode.AutoReset, namePrefix + "Exit." + user)) {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Application.Run returns after ExitThread; the context is then disposed, and the
                // mutex is released when the outer using ends.
                using (KeyboardLightingContext context =
                    new KeyboardLightingContext(toggle, exitSignal, toggleAtStart))
                { Application.Run(context); }
            }
        }
        return 0;
    }
}
