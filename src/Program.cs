/*
 * Runs one executable in two roles: an interactive launch opens a single-instance MainForm, and a
 * non-interactive launch by the service manager runs AgentWindowsService.
 */
using System;
using System.ServiceProcess;

namespace BelreLix
{
    static class Program
    {
        private const string TrayMutexName = "BelreLix_TrayInstance";

        [STAThread]
        static void Main(string[] args)
        {
            // Mono reports every launch as non-interactive, so there only a launch by mono-service
            // (the first command-line argument is mono-service.exe) takes the service role.
            bool onMono = Type.GetType("Mono.Runtime") != null;
            if (onMono ? !Environment.GetCommandLineArgs()[0].EndsWith("mono-service.exe", StringComparison.OrdinalIgnoreCase)
                       : Environment.UserInteractive)
            {
                // The mutex is created owned, so a second interactive launch exits at once.
                using (var mutex = new System.Threading.Mutex(true, TrayMutexName, out bool isNew))
                {
                    if (!isNew) return;
                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                    // /tray or --tray, in any case, starts the window hidden in the tray.
                    bool startHidden = args != null && Array.Exists(args,
                        a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase) ||
                             a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
                    System.Windows.Forms.Application.Run(new MainForm(startHidden));
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                ServiceBase.Run(new AgentWindowsService());
            }
        }
    }
}
