/*
 * The service role. While started, a timer polls the SyleLia API every few seconds for the
 * agent's pending remote management commands, runs each with cmd.exe /c, posts its exit code and
 * output back, and logs every step, so the window's Activity Log shows what the service did.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace BelreLix
{
    public class AgentWindowsService : ServiceBase
    {
        private const int PollIntervalMs = 5000;

        private System.Threading.Timer _pollTimer;
        private readonly object        _pollLock = new object();

        public AgentWindowsService()
        {
            // MainForm's RunValueName, which it installs and controls the service by.
            ServiceName = "BelreLix";
        }

        protected override void OnStart(string[] args)
        {
            Logger.Write("Service started.", EventLogEntryType.Information);
            _pollTimer = new System.Threading.Timer(s => OnPollTimer(), null, 0, PollIntervalMs);
        }

        protected override void OnStop()
        {
            _pollTimer?.Dispose();
            _pollTimer = null;
            Logger.Write("Service stopped.", EventLogEntryType.Information);
        }

        private void OnPollTimer()
        {
            // A tick that comes while the previous poll is still running commands is skipped.
            if (!Monitor.TryEnter(_pollLock)) return;
            try { Poll(); }
            finally { Monitor.Exit(_pollLock); }
        }

        /// <summary>
        /// Any failure ends this poll with one error line; the next tick polls again.
        /// </summary>
        internal void Poll()
        {
            var cfg = RegistryHelper.LoadConfig();
            if (!cfg.IsRegistered)
            {
                Logger.Write("Agent is not registered; no commands polled. Register it in Setup / Settings.", EventLogEntryType.Warning);
                return;
            }
            try
            {
                var api = new ApiClient(cfg.ApiBaseUrl);
                foreach (var cmd in api.GetPendingCommands(cfg.ComputerID))
                {
                    Logger.Write($"Running command {cmd.Id}: {cmd.Command}", EventLogEntryType.Information);
                    string output = RunCommand(cmd.Command, out int exitCode);
                    api.PostResult(cfg.ComputerID, cmd.Id, exitCode, output);
                    Logger.Write($"Command {cmd.Id} exited with code {exitCode}; result reported.",
                                 exitCode == 0 ? EventLogEntryType.Information : EventLogEntryType.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Poll failed: " + ex.Message, EventLogEntryType.Error);
            }
        }

        private static string RunCommand(string command, out int exitCode)
        {
            var psi = new ProcessStartInfo("cmd.exe", "/c " + command)
            {
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                CreateNoWindow         = true
            };
            using (var proc = Process.Start(psi))
            {
                // Standard error is read alongside standard output, so neither pipe can fill up
                // and stall the command.
                var stderr = proc.StandardError.ReadToEndAsync();
                string stdout = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                exitCode = proc.ExitCode;
                return stdout + stderr.Result;
            }
        }
    }
}
