/*
 * The status window's jobs, through MainForm as Program creates it: the stored registration and
 * service status, the Computer ID copy, the activity log, the hidden /tray start and Install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace BelreLix.Tests
{
    public class WindowTests
    {
        [Fact]
        public void StoredRegistrationShowsInTheWindow()
        {
            TestHost.SaveConfig("http://127.0.0.1:9", "id-4711", "Acme Dental", "Front Desk");
            using (var form = new MainForm())
            {
                Assert.Equal("id-4711", TestHost.Find<TextBox>(form, t => t.ReadOnly && !t.Multiline).Text);
                foreach (var text in new[] { "Acme Dental", "Front Desk", "http://127.0.0.1:9", ApiClient.AgentVersion,
                                             SystemInfo.GetComputerName(), "Not Installed", "Agent is registered with SyleLia." })
                    TestHost.Find<Label>(form, l => l.Text == text);
                // With the service not installed, only Install is offered.
                Assert.True(TestHost.Find<Button>(form, b => b.Text == "Install Service").Enabled);
                Assert.False(TestHost.Find<Button>(form, b => b.Text == "Start").Enabled);
            }
        }

        [Fact]
        public void CopyPutsTheIdOnTheClipboardButNeverThePlaceholder()
        {
            TestHost.ClearConfig();
            using (var form = new MainForm())
            {
                form.Show();
                var copy = TestHost.Find<Button>(form, b => b.Text == "Copy");
                TestHost.Find<Label>(form, l => l.Text.StartsWith("Agent is NOT registered."));
                Clipboard.SetText("before");
                copy.PerformClick();
                Assert.Equal("before", Clipboard.GetText());

                TestHost.SaveConfig("http://127.0.0.1:9", "id-0815");
                TestHost.PumpUntil(() => TestHost.Find<TextBox>(form, t => t.ReadOnly && !t.Multiline).Text == "id-0815", 5);
                copy.PerformClick();
                Assert.Equal("id-0815", Clipboard.GetText());
                Assert.Equal("Copied!", copy.Text);
            }
        }

        [Fact]
        public void LoggedAndAppendedLinesReachTheActivityLog()
        {
            using (var form = new MainForm())
            {
                var log = TestHost.Find<TextBox>(form, t => t.Multiline);
                string live = "live line " + Guid.NewGuid();
                Logger.Write(live, EventLogEntryType.Information);
                Assert.Contains("[Information] " + live, log.Text);

                // Another process, such as the service, appends to the file: the next tick shows it, once.
                string tailed = "tailed line " + Guid.NewGuid();
                File.AppendAllText(Logger.LogFilePath, tailed + Environment.NewLine);
                Assert.True(TestHost.PumpUntil(() => log.Text.Contains(tailed), 5));
                TestHost.PumpUntil(() => false, 3.5);
                Assert.Equal(log.Text.IndexOf(tailed), log.Text.LastIndexOf(tailed));
            }
        }

        [Fact]
        public void InstallHandsScTheExecutablePathInQuotes()
        {
            // sc.exe is Windows'; a script of that name, first on PATH, records the arguments it gets.
            string dir = Path.Combine(Path.GetTempPath(), "belrelix-sc"), recorded = Path.Combine(dir, "args");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "sc.exe"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" >> '{recorded}'\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, "sc.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            try
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    TestHost.Find<Button>(form, b => b.Text == "Install Service").PerformClick();
                }
                // A folder with spaces must reach the service manager as one quoted path.
                Assert.Contains("\"" + Application.ExecutablePath + "\"", File.ReadAllLines(recorded));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TrayStartAndCloseKeepTheWindowInTheTray()
        {
            using (var form = new MainForm(startHidden: true))
            {
                form.Show();
                TestHost.PumpUntil(() => false, 0.5);
                Assert.False(form.Visible);

                // Closing the window by hand hides it to the tray; the program goes on.
                form.Show();
                form.Close();
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
            }
        }
    }
}
