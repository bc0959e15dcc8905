/*
 * Runs the built executable under mono as a separate process for each command-line check, then
 * compares its exit code and combined output. Parallel test runs are turned off for the whole
 * assembly. These processes and the in-process tray tests share the keyboard state, the settings
 * file and the Run value, so concurrent tests would disturb each other.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class OptionTests {
    private static int Run(string arguments, out string output, bool keyboardAbsent = false) {
        ProcessStartInfo start = new ProcessStartInfo("mono", "KeyboardLightingTray.exe " + arguments) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(typeof(AppFiles).Assembly.Location)
        };
        // Set only on this child process, so the keyboard stub reports no device for that one run.
        if (keyboardAbsent) start.EnvironmentVariables["KEYBOARD_STUB_ABSENT"] = "1";
        using (Process process = Process.Start(start)) {
            // Standard output and standard error are joined, so a message is matched whichever
            // stream carries it.
            output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--toggle --exit")]
    public void UnknownOptionsAreRejected(string arguments) {
        string output;
        Assert.Equal(1, Run(arguments, out output));
        Assert.Equal("Unknown application option.", output.Trim());
    }

    [Fact]
    public void SelfTestPasses() {
        string output;
        Assert.Equal(0, Run("--self-test", out output));
        Assert.Equal("{\"embeddedHid\":true,\"license\":true,\"standalone\":true}", output.Trim());
    }

    [Fact]
    public void DiagnosticCommandsDriveTheKeyboardAcrossProcesses() {
        string output;
        // Each step runs in a new process, so the later results prove the state outlives the
        // process. Turning on and then toggling reads back as off.
        Assert.Equal(0, Run("--diagnostic-on", out output));
        Assert.Equal(0, Run("--diagnostic-read", out output));
        Assert.Equal("{\"available\":true,\"enabled\":true}", output.Trim());
        Assert.Equal(0, Run("--diagnostic-toggle", out output));
        Assert.Equal("{\"available\":true,\"enabled\":false}", output.Trim());
        // With the stub absent, the read still exits with 0 but reports the keyboard unavailable
        // along with an error message.
        Assert.Equal(0, Run("--diagnostic-read", out output, true));
        Assert.Contains("\"available\":false,\"error\":\"The keyboard", output);
        // The blink command ends with exit code 1, and its output mentions blink.
        Assert.Equal(1, Run("--diagnostic-blink", out output));
        Assert.Contains("blink", output);
    }

    [Fact]
    public void StartupOptionsSetAndClearTheRunValue() {
        // Mono keeps each user's registry in files; this process would not see another's changes.
        string values = Path.Combine(System.Environment.GetEnvironmentVariable("HOME"),
            ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        string output;
        Assert.Equal(0, Run("--startup-enable", out output));
        Assert.Contains("\"BranoNixTaskToggle\"", File.ReadAllText(values));
        // The stored command is escaped in the XML file, so its closing quote appears as &quot;.
        Assert.Contains("KeyboardLightingTray.exe&quot;", File.ReadAllText(values));
        Assert.Equal(0, Run("--startup-disable", out output));
        Assert.DoesNotContain("BranoNixTaskToggle", File.ReadAllText(values));
    }
}
