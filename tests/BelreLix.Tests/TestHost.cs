/*
 * What the tests share: a registry of their own (Mono keeps HKLM under MONO_REGISTRY_PATH), stubs/
 * on PATH so the service finds the cmd.exe stand-in, the stand-in API server, and ways to find
 * controls as a user sees them. Tests run one at a time, since they share the registry and log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelreLix.Tests
{
    internal static class TestHost
    {
        public static readonly string StubsDir;

        static TestHost()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "api_server.py"))) dir = Path.GetDirectoryName(dir);
            StubsDir = Path.Combine(dir, "stubs");
            string registry = Path.Combine(Path.GetTempPath(), "belrelix-tests-registry");
            if (Directory.Exists(registry)) Directory.Delete(registry, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            Environment.SetEnvironmentVariable("PATH", StubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static void SaveConfig(string apiUrl, string computerId, string clientName = "", string locationName = "") =>
            RegistryHelper.SaveConfig(new AgentConfig
            {
                ApiBaseUrl = apiUrl, ComputerID = computerId, ClientName = clientName, LocationName = locationName
            });

        public static void ClearConfig() =>
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\BelreLix", false);

        /// <summary>
        /// A port that nothing listens on once this returns.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static IEnumerable<Control> AllControls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control =>
            AllControls(parent).OfType<T>().First(match);

        /// <summary>
        /// Runs the UI thread's messages, and so its timers, until the condition holds or the
        /// seconds pass.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, double seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// stubs/api_server.py on a free port of 127.0.0.1, ended on Dispose.
    /// </summary>
    internal sealed class ApiServer : IDisposable
    {
        private readonly Process _process;
        public readonly string Url;

        public ApiServer()
        {
            int port = TestHost.FreePort();
            Url = "http://127.0.0.1:" + port;
            _process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(TestHost.StubsDir, "api_server.py")}\" {port}")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            // The server prints its first line once it listens.
            _process.StandardOutput.ReadLine();
        }

        public string Get(string path)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return web.DownloadString(Url + path);
        }

        public string Post(string path, string json)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
                return web.UploadString(Url + path, json);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
