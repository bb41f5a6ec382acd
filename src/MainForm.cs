/*
 * Drives the desktop window and tray icon that show the agent's stored registration and the
 * Windows service's state, and lets a technician control that service. A 3-second timer calls
 * RefreshStatus, which re-reads the config and the service status and then sets the labels, button
 * enablement, tray menu text and the colored tray icon. The same timer tick tails the log file
 * into the activity box. Start and stop go through ServiceController, while install and removal
 * shell out to sc.exe, and every action ends with RefreshStatus so the display follows. The
 * constant RunValueName is both the service name and the per-user Run value that relaunches the
 * window hidden, and _logFileOffset is shared by the startup load, the tail reader and AppendLog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelreLix
{
    public class MainForm : Form
    {
        private Label _lblServiceStatus, _lblComputerName, _lblClientName, _lblLocationName,
                      _lblApiUrl, _lblRegStatus, _lblAgentVersion;
        private TextBox _txtComputerID;
        private Button _btnStart, _btnStop, _btnRestart, _btnInstall, _btnUninstall, _btnSettings;
        private TextBox _txtLog;
        private System.Windows.Forms.Timer _refreshTimer;

        // Tracks how far into the log file the activity log display has been populated
        private long _logFileOffset = 0;

        // System tray
        private NotifyIcon            _trayIcon;
        private ToolStripMenuItem     _trayItemSvcStatus;
        private ToolStripMenuItem     _trayItemComputerName;
        private ToolStripMenuItem     _trayItemComputerID;
        private ToolStripMenuItem     _trayItemStop;
        private ToolStripMenuItem     _trayItemRestart;
        /// <summary>
        /// Set only by the tray Exit item, so that FormClosing lets the close through instead of
        /// hiding the window.
        /// </summary>
        private bool                  _exitRequested = false;

        // P/Invoke - required to properly destroy Icon handles and prevent GDI leaks
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Status icon currently handed to the tray; this form owns it, replaces and disposes it on
        /// every refresh, and disposes it on close.
        /// </summary>
        private Icon _currentStatusIcon;

        // Autostart (Run key)
        private const string RunKeyPath   = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Also passed to ServiceController and used in the sc.exe commands, so the Run value and
        /// the service share this one name.
        /// </summary>
        private const string RunValueName = "BelreLix";

        /// <summary>
        /// BuildUI must run first: RefreshStatus and InitLogTail write into the controls it
        /// creates, and RefreshStatus also updates the tray icon that BuildUI builds last.
        /// </summary>
        public MainForm(bool startHidden = false)
        {
            BuildUI();
            Icon = AppResources.AppIcon;

            // Subscribe to log events
            Logger.LogWritten += AppendLog;
            // LogWritten is reached through the Logger type, so the handler is removed on close;
            // otherwise the event would keep calling into a disposed form.
            FormClosed += (s, e) =>
            {
                Logger.LogWritten -= AppendLog;
                _refreshTimer?.Dispose();
                if (_trayIcon != null) { _trayIcon.Visible = false; _trayIcon.Icon = null; _trayIcon.Dispose(); }
                _currentStatusIcon?.Dispose();
            };

            // Intercept the X button - hide to tray instead of exiting
            FormClosing += (s, e) =>
            {
                // Only a user close, such as the X button, is turned into a hide; Windows shutdown
                // and Application.Exit arrive with other reasons and close normally.
                if (!_exitRequested && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };

            RefreshStatus();
            InitLogTail();
            EnsureStartupEntry();

            // Application.Run shows the form, so hiding it in Shown keeps a /tray launch out of
            // sight while the tray icon and the timer keep working.
            if (startHidden)
                Shown += (s, e) => Hide();
        }

        // -------------------------------------------------------
        // UI construction
        // -------------------------------------------------------
        private void BuildUI()
        {
            // Every control is placed at an absolute position from a running y, so a height change
            // in one section shifts every section below it; the fixed border and matching
            // MinimumSize keep the layout from being resized.
            Text            = "BelreLix";
            Size            = new Size(540, 780);
            MinimumSize     = new Size(540, 780);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox     = false;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = Color.WhiteSmoke;

            // ---- Header ----
            var pnlHeader = new Panel { Location = new Point(0, 0), Size = new Size(540, 77), BackColor = Color.White };
            Controls.Add(pnlHeader);

            var logoLetters = AppResources.LogoLetters;
            if (logoLetters != null)
            {
                pnlHeader.Controls.Add(new PictureBox
                {
                    Location = new Point(10, 10), Size = new Size(57, 57),
                    SizeMode = PictureBoxSizeMode.Zoom, Image = logoLetters,
                    BackColor = Color.White
                });
            }

            pnlHeader.Controls.Add(new Label
            {
                Text = "BelreLix",
                Location = new Point(78, 20), AutoSize = true,
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30),
                BackColor = Color.White
            });

            Controls.Add(new Panel { Location = new Point(0, 77), Size = new Size(540, 3), BackColor = Color.FromArgb(184, 20, 20) });

            // ---- Status panel ----
            int x = 16, y = 94;

            var pnlStatus = new Panel
            {
                BorderStyle = BorderStyle.FixedSingle,
                BackColor   = Color.White,
                Location    = new Point(x, y),
                Size        = new Size(492, 199)
            };
            Controls.Add(pnlStatus);

            // Each row advances py by 24 through the ref parameter of AddStatusRow.
            int py = 10;
            AddStatusRow(pnlStatus, ref py, "Service Status:",  out _lblServiceStatus);
            AddStatusRow(pnlStatus, ref py, "Computer:",        out _lblComputerName);

            // Computer ID row - manual layout so the value can be selectable/copyable
            pnlStatus.Controls.Add(new Label
            {
                Text = "Computer ID:", Location = new Point(10, py), Size = new Size(120, 18),
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            // Use a read-only TextBox for natural text-selection + Ctrl+C copy
            _txtComputerID = new TextBox
            {
                Location = new Point(136, py - 1), Size = new Size(230, 18),
                ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Consolas", 8.25f),
                TabStop = false
            };
            pnlStatus.Controls.Add(_txtComputerID);
            var btnCopyID = new Button
            {
                Text = "Copy", Location = new Point(374, py - 3), Size = new Size(104, 24),
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Regular),
                FlatStyle = FlatStyle.Flat
            };
            btnCopyID.FlatAppearance.BorderColor = Color.LightGray;
            // The placeholder text is skipped, so the clipboard never gets "Not registered"; a
            // one-shot 1.5-second timer resets the caption and disposes itself.
            btnCopyID.Click += (s, e) =>
            {
                if (!string.IsNullOrEmpty(_txtComputerID.Text) && _txtComputerID.Text != "Not registered")
                {
                    Clipboard.SetText(_txtComputerID.Text);
                    btnCopyID.Text = "Copied!";
                    var t = new System.Windows.Forms.Timer { Interval = 1500 };
                    t.Tick += (ts, te) => { btnCopyID.Text = "Copy"; t.Dispose(); };
                    t.Start();
                }
            };
            pnlStatus.Controls.Add(btnCopyID);
            // Matches the 24-pixel step AddStatusRow takes, because this row is laid out by hand.
            py += 24;

            AddStatusRow(pnlStatus, ref py, "Client Name:",   out _lblClientName);
            AddStatusRow(pnlStatus, ref py, "Location Name:", out _lblLocationName);
            AddStatusRow(pnlStatus, ref py, "API URL:",       out _lblApiUrl);
            AddStatusRow(pnlStatus, ref py, "Agent Version:", out _lblAgentVersion);

            // These two values are set once here; RefreshStatus never changes them.
            _lblComputerName.Text = SystemInfo.GetComputerName();
            _lblAgentVersion.Text = ApiClient.AgentVersion;

            // The panel starts at y=94 and is 199 high, so the banner lands at 94+199+6=299.
            y += pnlStatus.Height + 6;

            // ---- Registration banner ----
            _lblRegStatus = new Label
            {
                Location  = new Point(x, y),
                Size      = new Size(492, 22),
                Font      = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_lblRegStatus);
            y += 30;

            // ---- Service control ----
            Controls.Add(SectionLabel("Service Control", x, y));
            y += 22;
            _btnStart   = Btn("Start",   new Point(x,       y), 100);
            _btnStop    = Btn("Stop",    new Point(x + 110, y), 100);
            _btnRestart = Btn("Restart", new Point(x + 220, y), 100);
            Controls.AddRange(new Control[] { _btnStart, _btnStop, _btnRestart });
            _btnStart.Click   += (s, e) => ServiceAction("start");
            _btnStop.Click    += (s, e) => ServiceAction("stop");
            // Restart makes two blocking calls in turn, each waiting up to 20 s and refreshing; a
            // failed stop shows its message, and the start is still attempted.
            _btnRestart.Click += (s, e) => { ServiceAction("stop"); ServiceAction("start"); };
            y += 40;

            // ---- Installation ----
            Controls.Add(SectionLabel("Installation", x, y));
            y += 22;
            _btnInstall   = Btn("Install Service",   new Point(x,       y), 150);
            _btnUninstall = Btn("Uninstall Service", new Point(x + 162, y), 150);
            Controls.AddRange(new Control[] { _btnInstall, _btnUninstall });
            _btnInstall.Click   += (s, e) => InstallService();
            _btnUninstall.Click += (s, e) => UninstallService();
            y += 40;

            // ---- Settings ----
            _btnSettings = Btn("Setup / Settings", new Point(x, y), 160);
            Controls.Add(_btnSettings);
            _btnSettings.Click += (s, e) => OpenSettings();
            y += 46;

            // ---- Activity log ----
            Controls.Add(SectionLabel("Activity Log", x, y));
            y += 22;
            _txtLog = new TextBox
            {
                Multiline   = true,
                ScrollBars  = ScrollBars.Vertical,
                ReadOnly    = true,
                BackColor   = Color.FromArgb(18, 18, 18),
                ForeColor   = Color.FromArgb(0, 220, 80),
                Font        = new Font("Consolas", 8f),
                Location    = new Point(x, y),
                Size        = new Size(492, 200),
                WordWrap    = false
            };
            Controls.Add(_txtLog);

            // ---- Refresh timer ----
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            // Runs on the UI thread, so each tick's registry read, service query and file read
            // happen between UI messages.
            _refreshTimer.Tick += (s, e) => { RefreshStatus(); TailLogFile(); };
            _refreshTimer.Start();

            // Hide to tray when minimized
            Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) Hide(); };

            BuildTrayIcon();
        }

        /// <summary>
        /// Loads the tail of the existing log file into the activity log at startup.
        /// </summary>
        private void InitLogTail()
        {
            try
            {
                string path = Logger.LogFilePath;
                if (!File.Exists(path)) return;
                // For example, a 200-line file skips 120 lines and shows the last 80, and a
                // 50-line file gives Max(0, -30) = 0 and shows all of them.
                var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
                foreach (var line in lines.Skip(Math.Max(0, lines.Length - 80)))
                    AppendLog(line);
                // The offset is set to the full length so the first timer tick does not replay
                // these lines; any error leaves the box as it was.
                _logFileOffset = new FileInfo(path).Length;
            }
            catch { }
        }

        /// <summary>
        /// Tail-reads new content appended to the log file since the last read and
        /// displays it in the activity log box.
        /// </summary>
        private void TailLogFile()
        {
            try
            {
                string path = Logger.LogFilePath;
                if (!File.Exists(path)) return;
                // FileShare.ReadWrite lets the file open while the logger still holds it for
                // writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A file shorter than the saved offset is treated as a new file and read from
                    // its start.
                    if (fs.Length < _logFileOffset) { _logFileOffset = 0; }  // log rolled over
                    if (fs.Length == _logFileOffset) return;
                    fs.Seek(_logFileOffset, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8, true, 1024, true))
                    {
                        string line;
                        // The reader leaves the stream open, so the assignment after the loop can
                        // read its length.
                        while ((line = sr.ReadLine()) != null)
                            AppendLog(line);
                    }
                    _logFileOffset = fs.Length;
                }
            }
            catch { }
        }

        private void RefreshStatus()
        {
            // The config is re-read from the registry on every call, so values written by
            // SetupForm or anything else appear at the next refresh.
            var cfg = RegistryHelper.LoadConfig();

            _txtComputerID.Text   = string.IsNullOrEmpty(cfg.ComputerID) ? "Not registered" : cfg.ComputerID;
            _lblClientName.Text   = string.IsNullOrEmpty(cfg.ClientName)  ? "—" : cfg.ClientName;
            _lblLocationName.Text = string.IsNullOrEmpty(cfg.LocationName) ? "—" : cfg.LocationName;
            _lblApiUrl.Text       = cfg.ApiBaseUrl;

            bool registered = cfg.IsRegistered;
            _lblRegStatus.Text      = registered
                ? "Agent is registered with SyleLia."
                : "Agent is NOT registered.  Click  Setup / Settings  to register.";
            _lblRegStatus.ForeColor = registered ? Color.Green : Color.DarkOrange;

            string svcStatus = GetServiceStatus();
            _lblServiceStatus.Text      = svcStatus;
            // Green for running, red for stopped, and orange for pending, paused and "Not
            // Installed".
            _lblServiceStatus.ForeColor = svcStatus == "Running"        ? Color.Green
                                        : svcStatus == "Stopped"        ? Color.Firebrick
                                        : Color.DarkOrange;

            // For example, "Stopped" enables Start, Restart and Uninstall and disables Stop and
            // Install; "Not Installed" enables only Install.
            bool installed = svcStatus != "Not Installed";
            bool running   = svcStatus == "Running";
            _btnStart.Enabled     = installed && !running;
            _btnStop.Enabled      = installed &&  running;
            _btnRestart.Enabled   = installed;
            _btnInstall.Enabled   = !installed;
            _btnUninstall.Enabled = installed && !running;

            // Skipped while no tray icon exists.
            if (_trayIcon != null)
            {
                _trayItemSvcStatus.Text   = "Status: " + svcStatus;
                _trayItemComputerID.Text  = "ID: " + (string.IsNullOrEmpty(cfg.ComputerID) ? "Not registered" : cfg.ComputerID);
                _trayItemStop.Enabled     = installed && running;
                _trayItemRestart.Enabled  = installed;
                string tip = "SyleLia Agent – " + svcStatus;
                _trayIcon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;  // NotifyIcon 64-char limit
                UpdateTrayIcon(svcStatus);
            }
        }

        // -------------------------------------------------------
        // Service control helpers
        // -------------------------------------------------------
        private static string GetServiceStatus()
        {
            // A missing service makes ServiceController throw, which comes back as "Not
            // Installed". Otherwise the result is the ServiceControllerStatus name, such as
            // "Running" or "StopPending", which RefreshStatus and StatusDotColor match as strings.
            try
            {
                using (var svc = new ServiceController(RunValueName))
                    return svc.Status.ToString();
            }
            catch { return "Not Installed"; }
        }

        /// <summary>
        /// Blocks the UI thread until the target state is reached or 20 s pass; a timeout throws
        /// and is shown in the error box like any other failure.
        /// </summary>
        private void ServiceAction(string action)
        {
            try
            {
                using (var svc = new ServiceController(RunValueName))
                {
                    switch (action)
                    {
                        case "start":
                            // A service already in the target state is left alone, so pressing
                            // Start on a running service does nothing.
                            if (svc.Status != ServiceControllerStatus.Running)
                            { svc.Start(); svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(20)); }
                            break;
                        case "stop":
                            if (svc.Status != ServiceControllerStatus.Stopped)
                            { svc.Stop(); svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Service {action} failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs after success or failure alike, so the buttons match whatever state the service
            // ended in.
            RefreshStatus();
        }

        private void InstallService()
        {
            string exePath = Application.ExecutablePath;
            // sc.exe needs the space after each "key=". The binpath is this same executable, which
            // Program.Main runs as the service when it is launched non-interactively; the service
            // runs as LocalSystem and starts automatically. The path is passed on in quotes, so a
            // folder with spaces stays one path.
            if (!RunSc($"create BelreLix binpath= \"\\\"{exePath}\\\"\" DisplayName= \"BelreLix\" obj= LocalSystem start= auto")) return;
            RunSc($"description BelreLix \"SyleLia independent agent – polls for and executes remote management commands.\"");
            RefreshStatus();
            // EnsureStartupEntry writes nothing while no service exists, so it is called only
            // after the create.
            EnsureStartupEntry();
            Logger.Write("Service installed.", EventLogEntryType.Information);
        }

        private void UninstallService()
        {
            var r = MessageBox.Show(
                "Uninstall the BelreLix from this computer?",
                "Confirm Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;

            // The Uninstall button is enabled only while the service is installed and not running.
            if (!RunSc("delete BelreLix")) return;
            RemoveStartupEntry();
            RefreshStatus();
            Logger.Write("Service uninstalled.", EventLogEntryType.Information);
        }

        private bool RunSc(string arguments)
        {
            try
            {
                var psi = new ProcessStartInfo("sc.exe", arguments)
                {
                    UseShellExecute        = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    CreateNoWindow         = true
                };
                // Both output streams are read in full before waiting; only a nonzero exit code is
                // reported, both to the activity box and in a dialog.
                using (var proc = Process.Start(psi))
                {
                    string stdout = proc.StandardOutput.ReadToEnd();
                    string stderr = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();
                    if (proc.ExitCode != 0)
                    {
                        string msg = (stdout + stderr).Trim();
                        AppendLog($"sc.exe returned {proc.ExitCode}: {msg}");
                        MessageBox.Show(
                            $"sc.exe error (code {proc.ExitCode}):\n{msg}",
                            "Service Control Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return proc.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                // Reached when sc.exe cannot be started at all, which is different from sc.exe
                // returning an error code.
                MessageBox.Show($"sc.exe failed:\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void OpenSettings()
        {
            // Modal; the refresh after it picks up any registration the dialog saved.
            using (var dlg = new SetupForm())
                dlg.ShowDialog(this);
            RefreshStatus();
        }

        // -------------------------------------------------------
        // Activity log helper
        // -------------------------------------------------------
        private void AppendLog(string message)
        {
            // LogWritten may be raised off the UI thread, so such calls are posted to the UI
            // thread with BeginInvoke and come back into this same method.
            if (InvokeRequired) { BeginInvoke(new Action<string>(AppendLog), message); return; }
            _txtLog.AppendText(message + "\r\n");
            // Advance tail pointer past a line we wrote directly, when it is all that is new; lines
            // another process appended before it are left for the next tail read.
            try { long length = new FileInfo(Logger.LogFilePath).Length;
                  if (length - _logFileOffset == System.Text.Encoding.UTF8.GetByteCount(message + Environment.NewLine))
                      _logFileOffset = length; }
            catch { }
            var lines = _txtLog.Lines;
            if (lines.Length > 300)
            {
                _txtLog.Lines       = lines.Skip(lines.Length - 300).ToArray();
                _txtLog.SelectionStart = _txtLog.TextLength;
            }
            _txtLog.ScrollToCaret();
        }

        // -------------------------------------------------------
        // Small UI helpers
        // -------------------------------------------------------
        private static void AddStatusRow(Panel parent, ref int y, string labelText, out Label valueLabel)
        {
            // The caption sits at x=10 and is 120 wide; the value sits at x=136 and is 342 wide,
            // ending at 478 inside the 492-wide panel, and it starts as a dash.
            parent.Controls.Add(new Label
            {
                Text      = labelText, Location = new Point(10, y), Size = new Size(120, 18),
                Font      = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            valueLabel = new Label
            {
                Text = "—", Location = new Point(136, y), Size = new Size(342, 18),
                TextAlign = ContentAlignment.MiddleLeft
            };
            parent.Controls.Add(valueLabel);
            y += 24;
        }

        private static Label SectionLabel(string text, int x, int y) => new Label
        {
            Text = text, Location = new Point(x, y), AutoSize = true,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            ForeColor = Color.DimGray
        };

        /// <summary>
        /// Every button is 28 high, and the layout adds 40 after each button row to leave a gap.
        /// </summary>
        private static Button Btn(string text, Point location, int width = 100) =>
            new Button { Text = text, Location = location, Size = new Size(width, 28) };

        // -------------------------------------------------------
        // System tray
        // -------------------------------------------------------
        private void BuildTrayIcon()
        {
            var ctx = new ContextMenuStrip();

            // Disabled items act as read-only information lines; RefreshStatus rewrites their
            // text.
            _trayItemSvcStatus = new ToolStripMenuItem("Status: —") { Enabled = false };
            ctx.Items.Add(_trayItemSvcStatus);
            ctx.Items.Add(new ToolStripSeparator());

            _trayItemComputerName = new ToolStripMenuItem("Computer: " + SystemInfo.GetComputerName()) { Enabled = false };
            ctx.Items.Add(_trayItemComputerName);

            _trayItemComputerID = new ToolStripMenuItem("ID: Not registered") { ToolTipText = "Click to copy Computer ID" };
            // The ID is read fresh from the registry, not from the menu text, so the "ID: " prefix
            // and the placeholder never reach the clipboard.
            _trayItemComputerID.Click += (s, e) =>
            {
                var cfg = RegistryHelper.LoadConfig();
                if (!string.IsNullOrEmpty(cfg.ComputerID)) { Clipboard.SetText(cfg.ComputerID); _trayIcon.ShowBalloonTip(1500, "Copied", "Computer ID copied to clipboard.", ToolTipIcon.Info); }
            };
            ctx.Items.Add(_trayItemComputerID);

            ctx.Items.Add(new ToolStripSeparator());

            // The tray menu has no Start item; RefreshStatus sets Stop and Restart the same way as
            // the window buttons.
            _trayItemStop = new ToolStripMenuItem("Stop Service");
            _trayItemStop.Click += (s, e) => ServiceAction("stop");
            ctx.Items.Add(_trayItemStop);

            _trayItemRestart = new ToolStripMenuItem("Restart Service");
            _trayItemRestart.Click += (s, e) => { ServiceAction("stop"); ServiceAction("start"); };
            ctx.Items.Add(_trayItemRestart);

            ctx.Items.Add(new ToolStripSeparator());

            var trayOpen = new ToolStripMenuItem("Open") { Font = new Font(SystemFonts.MenuFont, FontStyle.Bold) };
            trayOpen.Click += (s, e) => RestoreFromTray();
            ctx.Items.Add(trayOpen);

            var trayExit = new ToolStripMenuItem("Exit");
            trayExit.Click += (s, e) =>
            {
                // The flag is set first so that FormClosing lets the close through; hiding the
                // icon before exiting keeps it from lingering in the notification area.
                _exitRequested = true;
                _trayIcon.Visible = false;
                Application.Exit();
            };
            ctx.Items.Add(trayExit);

            _trayIcon = new NotifyIcon
            {
                Icon             = AppResources.AppIcon,
                Text             = "BelreLix",
                ContextMenuStrip = ctx,
                Visible          = true
            };
            _trayIcon.DoubleClick += (s, e) => RestoreFromTray();
        }

        private void RestoreFromTray()
        {
            // Show undoes Hide and Normal undoes minimizing; Activate then brings the window to
            // the front.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void UpdateTrayIcon(string svcStatus)
        {
            if (_trayIcon == null) return;
            // The previous icon is disposed only after the tray has been given the new one.
            var old = _currentStatusIcon;
            _currentStatusIcon = BuildStatusIcon(AppResources.AppIcon, StatusDotColor(svcStatus));
            if (_currentStatusIcon != null) _trayIcon.Icon = _currentStatusIcon;
            old?.Dispose();
        }

        /// <summary>
        /// Keys are the ServiceControllerStatus names from GetServiceStatus plus "Not Installed";
        /// any other string gets gray.
        /// </summary>
        private static Color StatusDotColor(string status)
        {
            switch (status)
            {
                case "Running":        return Color.FromArgb(0, 210, 60);
                case "Stopped":        return Color.FromArgb(210, 0, 0);
                case "Not Installed":  return Color.FromArgb(130, 130, 130);
                case "StartPending":
                case "ContinuePending":return Color.FromArgb(240, 210, 0);
                case "PausePending":
                case "StopPending":    return Color.FromArgb(255, 130, 0);
                case "Paused":         return Color.FromArgb(30, 100, 255);
                default:               return Color.FromArgb(160, 160, 160);
            }
        }

        private static Icon BuildStatusIcon(Icon baseIcon, Color dotColor)
        {
            if (baseIcon == null) return null;
            using (var bmp = new Bitmap(32, 32))
            using (var g   = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The base icon is scaled to fill the 32×32 bitmap, and the dot is drawn over its
                // top-right corner.
                g.DrawIcon(baseIcon, new Rectangle(0, 0, 32, 32));

                // The 10-pixel dot covers x 21 to 31 and y 1 to 11. Its shadow starts one pixel
                // further out at (20, 0), is 12 wide and reaches the bitmap edge. The highlight is
                // a 5×4 oval at (23, 2).
                int x = 21, y = 1, s = 10;
                using (var shadow = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
                    g.FillEllipse(shadow, x - 1, y - 1, s + 2, s + 2);
                using (var fill = new SolidBrush(dotColor))
                    g.FillEllipse(fill, x, y, s, s);
                using (var shine = new SolidBrush(Color.FromArgb(130, 255, 255, 255)))
                    g.FillEllipse(shine, x + 2, y + 1, s / 2, 4);

                // GetHicon makes an unmanaged handle; the clone is returned, and the handle is
                // released in finally whether or not cloning succeeds.
                IntPtr hIcon = bmp.GetHicon();
                try { return (Icon)Icon.FromHandle(hIcon).Clone(); }
                finally { DestroyIcon(hIcon); }
            }
        }

        // -------------------------------------------------------
        // Autostart (HKCU Run key)
        // -------------------------------------------------------
        private void EnsureStartupEntry()
        {
            // Nothing is written while the service is not installed.
            if (GetServiceStatus() == "Not Installed") return;
            // The quoted path plus /tray, which Program.Main reads to start the window hidden.
            string desired = "\"" + Application.ExecutablePath + "\" /tray";
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                {
                    if (key == null) return;
                    string current = key.GetValue(RunValueName) as string;
                    // The comparison ignores case, so a value that differs only in case is not
                    // rewritten on every launch.
                    if (!string.Equals(current, desired, StringComparison.OrdinalIgnoreCase))
                        key.SetValue(RunValueName, desired, RegistryValueKind.String);
                }
            }
            catch { }
        }

        private static void RemoveStartupEntry()
        {
            try
            {
                // The false argument makes a missing value a no-op instead of an exception, and a
                // missing Run key is skipped.
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                    key?.DeleteValue(RunValueName, false);
            }
            catch { }
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            SuspendLayout();
            // 
            // MainForm
            // 
            ClientSize = new Size(284, 261);
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            Name = "MainForm";
            ResumeLayout(false);
        }
    }
}
