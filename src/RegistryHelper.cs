/*
 * Loads and saves the agent's config under HKLM\SOFTWARE\BelreLix, where both the window and the
 * service, which runs as LocalSystem, read it.
 */
using Microsoft.Win32;

namespace BelreLix
{
    public static class RegistryHelper
    {
        private const string ConfigKeyPath = @"SOFTWARE\BelreLix";

        /// <summary>
        /// A missing key or value reads as an empty string.
        /// </summary>
        public static AgentConfig LoadConfig()
        {
            var cfg = new AgentConfig();
            using (var key = Registry.LocalMachine.OpenSubKey(ConfigKeyPath))
            {
                if (key == null) return cfg;
                cfg.ApiBaseUrl   = key.GetValue("ApiBaseUrl")   as string ?? "";
                cfg.ComputerID   = key.GetValue("ComputerID")   as string ?? "";
                cfg.ClientName   = key.GetValue("ClientName")   as string ?? "";
                cfg.LocationName = key.GetValue("LocationName") as string ?? "";
            }
            return cfg;
        }

        public static void SaveConfig(AgentConfig cfg)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ConfigKeyPath))
            {
                key.SetValue("ApiBaseUrl",   cfg.ApiBaseUrl,   RegistryValueKind.String);
                key.SetValue("ComputerID",   cfg.ComputerID,   RegistryValueKind.String);
                key.SetValue("ClientName",   cfg.ClientName,   RegistryValueKind.String);
                key.SetValue("LocationName", cfg.LocationName, RegistryValueKind.String);
            }
        }
    }
}
